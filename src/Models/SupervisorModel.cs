/*
 * Holds a supervisor account: name, app login fields, access flag as text, the CodigoJefe code,
 * device, and creation, cut-off, update and server dates.
 */
namespace JALRONO.Models;

public class SupervisorModel
{
    public int IdSupervisor { get; set; }
    public string? NombreSupervisor { get; set; }
    public string? UsuarioApp { get; set; }
    public string? PasswordApp { get; set; }
    public string? TieneAcceso { get; set; }
    public string? CodigoJefe { get; set; }
    public DateTime FechaCreacion { get; set; }
    public DateTime FechaCorte { get; set; }
    public DateTime FechaActualizacion { get; set; }
    public DateTime FechaServidor { get; set; }
    public string? Device { get; set; }
}
