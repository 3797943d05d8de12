namespace JALRONO.Models;

/// <summary>
/// An expense of the boss (IdCobrador 0) or of a collector. IdGasto 0 means a new one.
/// </summary>
public class GastoModel
{
    public int IdGasto { get; set; }
    public DateTime FechaGasto { get; set; }
    public decimal ValorGasto { get; set; }
    public string? DetalleGasto { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public int IdRuta { get; set; }
}
