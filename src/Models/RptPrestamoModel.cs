/*
 * Holds one loan for report lists, with its client, balance and collector data. It also derives
 * text for the interest mode, the loan date, the formatted amount and the creation time.
 */
namespace JALRONO.Models;

public class RptPrestamoModel
{
    public int IdPrestamo { get; set; }
    public DateTime FechaPrestamo { get; set; }
    public string? ModalidadPrestamo { get; set; }
    public decimal Interes { get; set; }
    public int CantidadCuotasPrestamo { get; set; }
    public decimal CuotaPrestamo { get; set; }
    public decimal TotalPagarPrestamo { get; set; }
    public int EstadoPrestamo { get; set; }
    public DateTime? FechaLiquidacion { get; set; }
    public string? TipoCobro { get; set; }
    public string? ModalidadInteres { get; set; }
    /// <summary>
    /// This is an exact, case-sensitive match; null or any other spelling falls back to "N/A".
    /// </summary>
    public string ModalidadInteresTexto => ModalidadInteres switch
    {
        "total" => "Total",
        "mensual" => "Mensual",
        _ => "N/A"
    };
    public decimal ValorCapital { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public string? ProductoServicio { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal SaldoPrestamo { get; set; }
    public int IdCliente { get; set; }
    public string? NombresCliente { get; set; }
    public decimal SaldoCliente { get; set; }
    public decimal ValorPrestamo { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public DateTime FechaCreacion { get; set; }
    /// <summary>
    /// Shows the date only, as day-month-year.
    /// </summary>
    public string FechaPrestamoEdited => $"{FechaPrestamo:dd-MM-yyyy}";
    /// <summary>
    /// The n format follows the current culture, so 2500000 becomes 2,500,000.00 under en-US.
    /// </summary>
    public string ValorPrestamoFormateado => $"{ValorPrestamo:n}";
    /// <summary>
    /// hh is a 12-hour hour, so tt is needed to tell morning from afternoon.
    /// </summary>
    public string FechaCreacionEdited => $"{FechaCreacion:dd-MM-yyyy hh:mm:ss tt}";
}
