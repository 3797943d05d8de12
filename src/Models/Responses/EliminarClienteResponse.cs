/*
 * Holds a delete-client outcome: success flag, short message and long message.
 */
namespace JALRONO.Models.Responses
{
    public class EliminarClienteResponse
    {
        public bool Exito { get; set; }
        public string Mensaje { get; set; }
        public string MensajeLargo { get; set; }
    }
}
