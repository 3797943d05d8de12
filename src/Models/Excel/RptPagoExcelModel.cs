/*
 * Holds one payment row for a spreadsheet report, with a text form of its creation time.
 */
namespace JALRONO.Models.Excel;
public class RptPagoExcelModel
{
    public DateTime FechaPago { get; set; }
    public string? Cliente { get; set; }
    public double ValorPago { get; set; }
    public string? MetodoPago { get; set; }
    public string? NotaPago { get; set; }
    public DateTime FechaCreacion { get; set; }
    /// <summary>
    /// The hh specifier gives a 12-hour clock, so tt is needed to tell morning from afternoon. For
    /// example, 14:05:09 shows as 02:05:09 PM under en-US.
    /// </summary>
    public string FechaCreacionEdited => $"{FechaCreacion:dd-MM-yyyy hh:mm:ss tt}";
    public string? Cobrador { get; set; }
    public string? NombreRuta { get; set; }
}
