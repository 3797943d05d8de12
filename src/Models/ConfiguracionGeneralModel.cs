namespace JALRONO.Models;

/// <summary>
/// Account-wide settings, keyed by CodigoUsuarioCreador.
/// </summary>
public class ConfiguracionGeneralModel
{
    public string? CodigoUsuarioCreador { get; set; }
    /// <summary>
    /// Late-payment interest as a percentage.
    /// </summary>
    public decimal InteresPorAtraso { get; set; }
    public DateTime FechaCreacion { get; set; }
}
