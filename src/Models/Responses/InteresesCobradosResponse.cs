/*
 * Holds a total of collected interest as a decimal amount.
 */
namespace JALRONO.Models.Responses
{
    public class InteresesCobradosResponse
    {
        public decimal TotalIntereses { get; set; }
    }
}
