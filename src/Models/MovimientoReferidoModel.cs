namespace JALRONO.Models;

/// <summary>
/// One movement of the referral balance. Tipo is "abono" (reward) or "redencion" (withdrawal);
/// Monto is a double because the referral converters format only doubles.
/// </summary>
public class MovimientoReferidoModel
{
    public string? Tipo { get; set; }
    public double Monto { get; set; }
    public DateTime Fecha { get; set; }
}
