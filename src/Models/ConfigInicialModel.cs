namespace JALRONO.Models;

/// <summary>
/// Per-user settings, one record per boss code and collector (IdCobrador 0 = the boss). The flags
/// are "Y" or "N" strings.
/// </summary>
public class ConfigInicialModel
{
    public int IdConfigInicial { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public string? ImprimirEstadoCuenta { get; set; }
    public string? NombreImpresora { get; set; }
    public string? OcultarClientesPago { get; set; }
    public string? VerSoloClientesPaganHoy { get; set; }
    public string? OmitirSabados { get; set; }
    public string? OmitirDomingos { get; set; }
    public string? OcultarClientesSinSaldo { get; set; }
    public string? MostrarEmpresaEnTicket { get; set; }
}
