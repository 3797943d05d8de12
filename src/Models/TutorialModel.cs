/*
 * Describes one tutorial video with init-only fields, set once when the object is created, and an
 * observable EsVisto flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace JALRONO.Models;

public partial class TutorialModel : ObservableObject
{
    public string Id       { get; init; } = string.Empty;
    public string Titulo   { get; init; } = string.Empty;
    public string UrlVideo { get; init; }
    public int    Orden    { get; init; }
    public string Descripcion { get; init; } = string.Empty;
    public string Miniatura   { get; init; } = string.Empty;

    /// <summary>
    /// The generated EsVisto property gets Newtonsoft's JsonIgnore, so serialization neither reads
    /// nor writes it.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool esVisto;
}
