/*
 * Holds one month's total expenses as a decimal amount.
 */
namespace JALRONO.Models.Responses;
public class GastosMesResponse
{
    public decimal TotalGastosMes { get; set; }
}
