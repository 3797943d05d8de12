/*
 * Pairs a user code with a Pais value; both may be null.
 */
namespace JALRONO.Models;

public class ActualizarPaisCuentaModel
{
    public string? CodigoUsuario { get; set; }
    public string? Pais { get; set; }
}
