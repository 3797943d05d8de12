namespace JALRONO.Models;

public class CuentaMigradaModel
{
    /// <summary>
    /// True when the account can use the payment-date exceptions.
    /// </summary>
    public bool Disponible { get; set; }
}
