namespace JALRONO.Models;

/// <summary>
/// Profile update body. A null NombreUsuario means the user name is left unchanged.
/// </summary>
public class ActualizarPerfilModel
{
    public string? IdUsuario { get; set; }
    public string? CodigoUsuario { get; set; }
    public string? TitularCuenta { get; set; }
    public string? NumeroContacto { get; set; }
    /// <summary>
    /// Text in "yyyy-MM-dd" form.
    /// </summary>
    public string? FechaNacimiento { get; set; }
    public string? CorreoAlternativo { get; set; }
    public string? NombreUsuario { get; set; }
}
