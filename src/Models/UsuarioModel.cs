/*
 * Holds a user account: identity and contact data, login fields, access and device data, licence
 * type, several dates, an AccesoRutaX value defaulting to 0, and the referring user's code.
 */
namespace JALRONO.Models;

public class UsuarioModel
{
    public string IdUsuario { get; set; }
    public string NombreUsuario { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string PasswordPlano { get; set; }
    public string TieneAcceso { get; set; }
    public string Device { get; set; }
    public DateTime FechaRegistro { get; set; }
    public string CodigoUsuario { get; set; }
    public DateTime FechaCorte { get; set; }
    public DateTime FechaServidor { get; set; }
    public string TipoLicencia { get; set; }
    public DateTime FechaCreacion { get; set; }
    public int AccesoRutaX { get; set; } = 0;
    public string TitularCuenta { get; set; }
    public string NumeroContacto { get; set; }
    /// <summary>
    /// Only the birth date is nullable; the other dates stay DateTime.MinValue when unset.
    /// </summary>
    public DateTime? FechaNacimiento { get; set; }
    public string CorreoAlternativo { get; set; }

    // Código del usuario que lo refirió (null = sin referido).
    public string CodigoReferido { get; set; }
}
