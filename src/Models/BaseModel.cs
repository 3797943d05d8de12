namespace JALRONO.Models;

/// <summary>
/// A cash float ("INICIAL") or a cash closing ("CIERRE") of the boss (IdCobrador 0) or of a
/// collector.
/// </summary>
public class BaseModel
{
    public int IdBase { get; set; }
    public decimal ValorBase { get; set; }
    public DateTime FechaBase { get; set; }
    public string? TipoBase { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    /// <summary>
    /// Fixed day-month-year order; follows FechaBase when that changes.
    /// </summary>
    public string FechaBaseEdited => $"{FechaBase:dd-MM-yyyy}";
}
