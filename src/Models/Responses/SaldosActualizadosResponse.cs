/*
 * Holds a loan's balance, status code and optional settlement date, together with the client's
 * balance.
 */
namespace JALRONO.Models.Responses
{
    public class SaldosActualizadosResponse
    {
        public decimal SaldoPrestamo { get; set; }
        public int EstadoPrestamo { get; set; }
        public DateTime? FechaLiquidacion { get; set; }
        public decimal SaldoCliente { get; set; }
    }
}
