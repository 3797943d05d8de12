namespace JALRONO.Models;

/// <summary>
/// A community link card. RequiereLicencia links are refused on the free licence.
/// </summary>
public class EnlaceComunidadModel
{
    public string? Titulo { get; set; }
    public string? Descripcion { get; set; }
    public string? Icono { get; set; }
    public string? Url { get; set; }
    public string? TextoBoton { get; set; }
    public bool RequiereLicencia { get; set; }
}
