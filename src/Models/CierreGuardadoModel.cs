namespace JALRONO.Models;

/// <summary>
/// Data of a cash-closing request. On success FechaBase is the saved closing date; on refusal
/// Codigo names the reason and FechaEsperada, when sent, is the date the closing must start on.
/// </summary>
public class CierreGuardadoModel
{
    public string? Codigo { get; set; }
    public DateTime? FechaEsperada { get; set; }
    public DateTime FechaBase { get; set; }
}
