namespace JALRONO.Models;

/// <summary>
/// App parameters the server sends at start-up.
/// </summary>
public class MensajeModel
{
    public string? DetalleMensaje { get; set; }
    public string? LineaSoporte { get; set; }
    public string? LineaLicencias { get; set; }
    /// <summary>
    /// A number as text; "0" means no limit.
    /// </summary>
    public string? MaximoClientesPorRuta { get; set; }
    /// <summary>
    /// "N" blocks sign-up.
    /// </summary>
    public string? PermiteRegistros { get; set; }
    public int VersionCodeActual { get; set; }
    public int LimiteClientesGratis { get; set; }
    public DateTime FechaServidor { get; set; }
}
