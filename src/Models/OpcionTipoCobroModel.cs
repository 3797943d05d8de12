namespace JALRONO.Models;

/// <summary>
/// Picker option for the collection frequency: Valor is what the loan stores, Texto what is shown.
/// </summary>
public class OpcionTipoCobroModel
{
    public string? Valor { get; set; }
    public string? Texto { get; set; }
}
