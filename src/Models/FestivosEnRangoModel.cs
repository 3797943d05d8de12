/*
 * Holiday list for a range; it starts empty rather than null.
 */
namespace JALRONO.Models;

public class FestivosEnRangoModel
{
    public List<FestivoDelCreditoModel> Festivos { get; set; } = [];
}
