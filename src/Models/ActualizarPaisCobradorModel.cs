/*
 * Pairs a collector id with a Pais value that may be null.
 */
namespace JALRONO.Models;

public class ActualizarPaisCobradorModel
{
    public int IdCobrador { get; set; }
    public string? Pais { get; set; }
}
