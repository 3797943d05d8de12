namespace JALRONO.Models;

/// <summary>
/// The boss's company details, keyed by CodigoUsuarioCreador.
/// </summary>
public class EmpresaModel
{
    public int IdEmpresa { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public string? NombreEmpresa { get; set; }
    public string? DireccionEmpresa { get; set; }
    public string? TelefonoEmpresa { get; set; }
    /// <summary>
    /// "Y" or "N".
    /// </summary>
    public string? MostrarEmpresaEnEstadoCuenta { get; set; }
    /// <summary>
    /// Absolute URL of the uploaded logo, or empty.
    /// </summary>
    public string? LogoEmpresa { get; set; }
    /// <summary>
    /// Hex colour text, for example "#0A8754".
    /// </summary>
    public string? ColorEncabezadoEstadoCuenta { get; set; }
}
