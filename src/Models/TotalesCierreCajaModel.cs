/*
 * Holds cash-closing totals: the opening cash with its last base date and type, cash entries and
 * exits, loans, payments, expenses, mora interest payments and insurance. It also splits cash
 * against transfer and gives a new cash total and a Rama text, all amounts as decimals.
 */
namespace JALRONO.Models;
public class TotalesCierreCajaModel
{
    public decimal CajaInicial { get; set; }
    public DateTime FechaUltimaBase { get; set; }
    public string? TipoUltimaBase { get; set; }
    public decimal TotalEntradasCaja { get; set; }
    public decimal TotalSalidasCaja { get; set; }
    public decimal TotalPrestamos { get; set; }
    public decimal TotalPagos { get; set; }
    public decimal TotalGastos { get; set; }
    public decimal TotalPagosInteresMora { get; set; }
    public decimal TotalSeguros { get; set; }
    public decimal TotalEfectivo { get; set; }
    public decimal TotalTransferencia { get; set; }
    public decimal TotalNuevaCaja { get; set; }
    public string? Rama { get; set; }
}
