namespace JALRONO.Models;

/// <summary>
/// One stored no-collection date of a loan.
/// </summary>
public class ExcepcionFechaPagoGuardadaModel
{
    public DateTime Fecha { get; set; }
}
