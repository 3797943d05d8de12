/*
 * Holds the client identifier of a create-client response.
 */
namespace JALRONO.Models.Responses;
public class CrearClienteResponse
{
    public int IdCliente { get; set; }
}
