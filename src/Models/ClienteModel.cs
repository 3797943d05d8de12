using CommunityToolkit.Mvvm.ComponentModel;

namespace JALRONO.Models;

/// <summary>
/// A client of a route. The fields that the client list rewrites on items already shown (balance,
/// names, contact data, note, route name, position and image) raise change notifications, like
/// PrestamoModel.Saldo. The class must stay partial for the generated properties.
/// </summary>
public partial class ClienteModel : ObservableObject
{
    public int IdCliente { get; set; }

    [ObservableProperty]
    private string? numDocCliente;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NombreCompletoCliente))]
    private string? nombresCliente;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NombreCompletoCliente))]
    private string? apellidosCliente;

    public DateTime FechaRegistroCliente { get; set; }

    [ObservableProperty]
    private string? direccionCliente;

    [ObservableProperty]
    private string? numeroContactoCliente;

    public string? EmailCliente { get; set; }

    [ObservableProperty]
    private string? nota;

    [ObservableProperty]
    private int posicionCliente;

    public int IdRuta { get; set; }

    [ObservableProperty]
    private string? nombreRuta;

    public string? CodigoUsuarioCreador { get; set; }
    /// <summary>
    /// 0 when the boss created the client.
    /// </summary>
    public int IdCobrador { get; set; }
    /// <summary>
    /// Both are 0 while the client has no marked location.
    /// </summary>
    public double Latitud { get; set; }
    public double Longitud { get; set; }

    /// <summary>
    /// Sum of the balances of the client's active loans.
    /// </summary>
    [ObservableProperty]
    private decimal saldo;

    /// <summary>
    /// Absolute URL of the client's picture (the server's default avatar when none was uploaded).
    /// </summary>
    [ObservableProperty]
    private string? imagenCliente;

    /// <summary>
    /// Loan id as text; set only when the client is built from a loan report row.
    /// </summary>
    public string? IdPrestamo { get; set; }

    /// <summary>
    /// First and last names joined with a space and trimmed.
    /// </summary>
    public string NombreCompletoCliente => $"{NombresCliente} {ApellidosCliente}".Trim();

    /// <summary>
    /// Fixed day-month-year order in any culture.
    /// </summary>
    public string FechaRegistroEdited => $"{FechaRegistroCliente:dd-MM-yyyy}";
}
