/*
 * Holds one payment for report lists: payment, loan and client data, the collector, capture
 * coordinates, and text forms of its date, amount and creation time.
 */
namespace JALRONO.Models;

public class RptPagoModel
{
    public int IdPago { get; set; }
    public int IdPrestamo { get; set; }
    public decimal SaldoPrestamo { get; set; }
    public DateTime FechaPago { get; set; }
    public int IdCliente { get; set; }
    public string? NombresCliente { get; set; }
    public decimal SaldoCliente { get; set; }
    public string? NumeroContactoCliente { get; set; }
    public string? TipoPago { get; set; }
    public decimal ValorPago { get; set; }
    public string? NotaPago { get; set; }
    public string? MetodoPago { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public double Latitud { get; set; }
    public double Longitud { get; set; }
    public DateTime FechaCreacion { get; set; }
    /// <summary>
    /// Shows the date only, as day-month-year; the time of day is dropped.
    /// </summary>
    public string FechaPagoEdited => $"{FechaPago:dd-MM-yyyy}";
    public string ValorPagoFormateado => $"{ValorPago:n}";
    /// <summary>
    /// Uses a 12-hour clock with the culture's AM/PM designator, so 14:05:09 shows as 02:05:09 PM
    /// under en-US.
    /// </summary>
    public string FechaCreacionEdited => $"{FechaCreacion:dd-MM-yyyy hh:mm:ss tt}";
}
