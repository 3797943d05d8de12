/*
 * Holds one loan row for a spreadsheet report: collector, client contact data, route, amounts,
 * paid total, balance and dates.
 */
namespace JALRONO.Models.Excel;

public class RptPrestamoExcelModel
{
    public string? NombreCobrador { get; set; }
    public string? IdPrestamo { get; set; }
    public string? Cliente { get; set; }
    public double TotalPagado { get; set; }
    public double Saldo { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public string? NumDocCliente { get; set; }
    public string? DireccionCliente { get; set; }
    public string? NumeroContactoCliente { get; set; }
    public string? NombreRuta { get; set; }
    public DateTime FechaPrestamo { get; set; }
    public double ValorPrestamo { get; set; }
    public double Interes { get; set; }
    public double TotalPagarPrestamo { get; set; }
    /// <summary>
    /// The instalment count is text here, while PrestamoModel keeps it as an int.
    /// </summary>
    public string? CantidadCuotasPrestamo { get; set; }
    public double CuotaPrestamo { get; set; }
    /// <summary>
    /// Typed as object, so it accepts a value of any type as given.
    /// </summary>
    public object IdCobrador { get; set; }
}
