namespace JALRONO.Models;

/// <summary>
/// A collection agent of a boss (CodigoJefe). The permission flags are "Y" or "N" strings.
/// IdCobrador 0 stands for the boss himself and -1 for "all" in pickers.
/// </summary>
public class CobradorModel
{
    public int IdCobrador { get; set; }
    public string? NombreCobrador { get; set; }
    public string? UsuarioApp { get; set; }
    /// <summary>
    /// SHA-256 hex of the password.
    /// </summary>
    public string? PasswordApp { get; set; }
    public string? TieneAcceso { get; set; }
    public string? EditaCliente { get; set; }
    public string? EliminaPagosDiaActual { get; set; }
    public string? RegistraGastos { get; set; }
    public string? NumeroContactoCobrador { get; set; }
    public int PorcentajeComision { get; set; }
    /// <summary>
    /// A number as text, or null when there is no limit.
    /// </summary>
    public string? ValorMaximoPrestamo { get; set; }
    /// <summary>
    /// A number as text, or null when not set.
    /// </summary>
    public string? PorcentajeInteres { get; set; }
    public string? CodigoJefe { get; set; }
    public DateTime FechaCreacion { get; set; }
    public DateTime FechaCorte { get; set; }
    /// <summary>
    /// Login is allowed only when this is 1.
    /// </summary>
    public int AccesoRutaX { get; set; }
    /// <summary>
    /// Id of the device the collector is bound to; empty when none.
    /// </summary>
    public string? Device { get; set; }
    public DateTime FechaServidor { get; set; }
    /// <summary>
    /// The boss's licence type ("gratis" or "pago").
    /// </summary>
    public string? TipoLicenciaAdmin { get; set; }
}
