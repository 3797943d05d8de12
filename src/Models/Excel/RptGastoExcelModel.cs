/*
 * Holds one expense row for a spreadsheet report: description, amount, expense and creation dates,
 * collector and route name.
 */
namespace JALRONO.Models.Excel;
public class RptGastoExcelModel
{
    public string? DetalleGasto { get; set; }
    public double ValorGasto { get; set; }
    public DateTime FechaGasto { get; set; }
    public DateTime FechaCreacion { get; set; }
    public string? Cobrador { get; set; }
    public string? NombreRuta { get; set; }
}
