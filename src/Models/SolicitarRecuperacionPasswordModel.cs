namespace JALRONO.Models;

public class SolicitarRecuperacionPasswordModel
{
    /// <summary>
    /// User name or e-mail, as typed.
    /// </summary>
    public string? Identificador { get; set; }
}
