/*
 * Holds one flag, PagosHoy, for whether payments exist today.
 */
namespace JALRONO.Models.Responses
{
    public class VerificarPagosHoyResponse
    {
        public bool PagosHoy { get; set; }
    }
}
