namespace JALRONO.Models;

/// <summary>
/// A payment on a loan. TipoPago is "Pago a cuota" (reduces the balance) or "InteresMora"
/// (late-payment interest, does not). IdPago 0 means a new payment.
/// </summary>
public class PagoModel
{
    public int IdPago { get; set; }
    public int IdPrestamo { get; set; }
    public DateTime FechaPago { get; set; }
    public string? TipoPago { get; set; }
    public decimal ValorPago { get; set; }
    public string? NotaPago { get; set; }
    public string? MetodoPago { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public DateTime FechaCreacion { get; set; }
    /// <summary>
    /// Both are 0 when the payment carries no coordinates.
    /// </summary>
    public double Latitud { get; set; }
    public double Longitud { get; set; }
    /// <summary>
    /// Fixed day-month-year order in any culture, as in RptPagoModel.
    /// </summary>
    public string FechaPagoEdited => $"{FechaPago:dd-MM-yyyy}";
    /// <summary>
    /// Current culture's separators; callers read it back with Convert.ToDecimal.
    /// </summary>
    public string ValorPagoFormateado => $"{ValorPago:n}";
}
