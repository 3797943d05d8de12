/*
 * Defines two loan shapes. PrestamoModel is a loan record in which only Saldo raises change
 * notifications, through a toolkit-generated property, so bound views refresh when the balance
 * changes while every other property stays plain. PrestamosYFechasDePagoModel joins a loan with
 * its client, route and a text of payment dates. It also derives display values for the full name,
 * the formatted balance and the overdue amount.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALRONO.Models;

public partial class PrestamoModel: ObservableObject
{
    public int IdPrestamo { get; set; }
    public int IdCliente { get; set; }
    public string? ModalidadPrestamo { get; set; }
    public DateTime FechaPrestamo { get; set; }
    public DateTime? FechaPrimerCobro { get; set; }
    public string? ModalidadInteres { get; set; } // "total" | "mensual"
    /// <summary>
    /// This is an exact, case-sensitive match. Only "total" and "mensual" get labels; null or any
    /// other text, such as "Total", yields "N/A".
    /// </summary>
    public string ModalidadInteresTexto => ModalidadInteres switch
    {
        "total" => "Total",
        "mensual" => "Mensual",
        _ => "N/A"
    };
    public decimal ValorPrestamo { get; set; }
    public decimal Interes { get; set; }
    public int CantidadCuotasPrestamo { get; set; }
    public decimal CuotaPrestamo { get; set; }
    public decimal TotalPagarPrestamo { get; set; }

    /// <summary>
    /// The toolkit generates a public Saldo property from this field. That property raises
    /// PropertyChanging and PropertyChanged only when the new value differs, and the class must
    /// stay partial for the generation to work.
    /// </summary>
    [ObservableProperty]
    private decimal saldo;

    public int EstadoPrestamo { get; set; }
    public string? TipoCobro { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public decimal ValorCapital { get; set; }
    public int IdCobrador { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal SaldoCliente { get; set; }

    public string? ProductoServicio { get; set; }
    public decimal ValorSeguro { get; set; }
    public DateTime? FechaLiquidacion { get; set; } // Si esto llega con un valor se toma como que el prestamo esta Pagado y no se puede editar en final
}

public class PrestamosYFechasDePagoModel
{
    public string? NumDocCliente { get; set; }
    public string? NombresCliente { get; set; }
    public string? ApellidosCliente { get; set; }
    public string? DireccionCliente { get; set; }
    public string? NumeroContactoCliente { get; set; }
    public string? Nota { get; set; }
    public string? PosicionCliente { get; set; }
    public int IdRuta { get; set; }
    public string? NombreRuta { get; set; }
    public string? IdPrestamo { get; set; }
    public string? Fechas { get; set; }
    public decimal Saldo { get; set; }
    public decimal PagosAtrasados { get; set; }
    public int IdCliente { get; set; }
    public string? ModalidadPrestamo { get; set; }
    public DateTime FechaPrestamo { get; set; }
    public decimal ValorPrestamo { get; set; }
    public decimal Interes { get; set; }
    public int CantidadCuotasPrestamo { get; set; }
    public decimal CuotaPrestamo { get; set; }
    public decimal TotalPagarPrestamo { get; set; }
    public int EstadoPrestamo { get; set; }
    public string? TipoCobro { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal SaldoPrestamo{ get; set; }
    public DateTime? FechaLiquidacion { get; set; } // Si esto llega con un valor se toma como que el prestamo esta Pagado y no se puede editar en final

    /// <summary>
    /// Null name parts render as empty text, and the separating space is always kept, so a missing
    /// surname leaves a trailing space.
    /// </summary>
    public string NombreCompletoCliente => $"{NombresCliente} {ApellidosCliente}";

    /// <summary>
    /// The n format follows the current culture, with two decimals under en-US. For example,
    /// 1234567.5 becomes 1,234,567.50.
    /// </summary>
    public string SaldoClienteFormateado => $"{Saldo:n}";
    /// <summary>
    /// Multiplies the overdue count by the instalment, so 3 × 50,000 = 150,000. Fractional counts
    /// carry through as decimal.
    /// </summary>
    public decimal SaldoAtrasado => PagosAtrasados * CuotaPrestamo;
}
