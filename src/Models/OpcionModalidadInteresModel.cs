namespace JALRONO.Models;

/// <summary>
/// Picker option for the interest mode ("total" or "mensual"), with a two-part description.
/// </summary>
public class OpcionModalidadInteresModel
{
    public string? Valor { get; set; }
    public string? Texto { get; set; }
    public string? DescripcionNegrita { get; set; }
    public string? DescripcionSufijo { get; set; }
}
