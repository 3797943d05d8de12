namespace JALRONO.Models;

public class VerificarCambioEmailModel
{
    public string? IdUsuario { get; set; }
    public string? CodigoUsuario { get; set; }
    /// <summary>
    /// The code the server sent to the new e-mail address.
    /// </summary>
    public string? Codigo { get; set; }
}
