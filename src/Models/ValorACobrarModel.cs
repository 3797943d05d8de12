/*
 * Holds one amount to collect as a decimal.
 */
namespace JALRONO.Models;
public class ValorACobrarModel
{
    public decimal ValorACobrar { get; set; }
}
