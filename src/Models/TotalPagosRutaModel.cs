/*
 * Holds a route's collected amount as text, defaulting to "0".
 */
namespace JALRONO.Models;
public class TotalPagosRutaModel
{
    public string ValorCobradoPorRuta { get; set; } = "0";
}
