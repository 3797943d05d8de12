/*
 * Holds the loan identifier of a create-loan response.
 */
namespace JALRONO.Models.Responses
{
    public class CrearPrestamoResponse
    {
        public int IdPrestamo { get; set; }
    }
}
