namespace JALRONO.Models;

public class RestablecerPasswordModel
{
    /// <summary>
    /// User name or e-mail, as typed.
    /// </summary>
    public string? Identificador { get; set; }
    public string? Codigo { get; set; }
    /// <summary>
    /// SHA-256 hex of the new password.
    /// </summary>
    public string? PasswordNueva { get; set; }
    public string? PasswordPlano { get; set; }
}
