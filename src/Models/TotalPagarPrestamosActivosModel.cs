/*
 * Holds the totals still due on active loans, split into capital and interest.
 */
namespace JALRONO.Models;
public class TotalPagarPrestamosActivosModel
{
    public decimal TotalPagarPrestamo { get; set; }
    public decimal CapitalPendiente { get; set; }
    public decimal InteresPendiente { get; set; }
}
