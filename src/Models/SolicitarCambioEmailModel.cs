/*
 * Carries the user's id and code with the requested new e-mail address.
 */
namespace JALRONO.Models;

public class SolicitarCambioEmailModel
{
    public string? IdUsuario { get; set; }
    public string? CodigoUsuario { get; set; }
    public string? EmailNuevo { get; set; }
}
