/*
 * Wraps an optional list of today's collected amounts together with an integer success code.
 */
namespace JALRONO.Models;
public class ValorCobradoModel
{
    public List<ValorCobradoDiario>? ValorCobradoHoy { get; set; }
    public int success { get; set; }
}
