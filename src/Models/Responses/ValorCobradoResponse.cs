/*
 * Holds one collected amount as a double.
 */
namespace JALRONO.Models.Responses
{
    public class ValorCobradoResponse
    {
        public double ValorCobrado { get; set; }
    }
}
