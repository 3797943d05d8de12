/*
 * Adds optional PlantillaPagare text to the plain envelope's success flag and message.
 */
namespace JALRONO.Models.Responses;
public class ObtenerPlantillaPagareResponse : BaseResponse
{
    public string? PlantillaPagare { get; set; }
}
