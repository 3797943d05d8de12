namespace JALRONO.Models;

/// <summary>
/// Data of one account statement, built on the device and drawn as an image. The company fields
/// are empty when the company is not to be shown.
/// </summary>
public class EstadoCuentaModel
{
    public string? NombreEmpresa { get; set; }
    public string? DireccionEmpresa { get; set; }
    public string? TelefonoEmpresa { get; set; }
    public string? Cliente { get; set; }
    public string? NumeroPrestamo { get; set; }
    public DateTime FechaPrestamo { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal ValorPrestamo { get; set; }
    /// <summary>
    /// Already formatted text, so format strings applied to it have no effect.
    /// </summary>
    public string? FechaUltimoPago { get; set; }
    public decimal ValorUltimoPago { get; set; }
    /// <summary>
    /// Both null when the loan has no late-interest payment.
    /// </summary>
    public DateTime? FechaUltimoPagoMora { get; set; }
    public decimal? ValorUltimoPagoMora { get; set; }
    public int CantidadCuotasPrestamo { get; set; }
    public decimal CuotasPagadas { get; set; }
    public decimal CuotasAtrasadas { get; set; }
    /// <summary>
    /// Already formatted text of the overdue amount.
    /// </summary>
    public string? ValorCuotasAtrasadas { get; set; }
    public decimal Saldo { get; set; }
}
