/*
 * Holds period totals for one creator code and collector: loans, payments, expenses, cash entries
 * and exits, and insurance. The range bounds are kept as text.
 */
namespace JALRONO.Models;
public class TotalesModel
{
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public string? FechaDesde { get; set; }
    public string? FechaHasta { get; set; }
    public decimal TotalPrestamos { get; set; }
    public decimal TotalPagos { get; set; }
    public decimal TotalGastos { get; set; }
    public decimal TotalEntradasCaja { get; set; }
    public decimal TotalSalidasCaja { get; set; }
    public decimal TotalSeguros { get; set; }

}
