/*
 * Holds a collection route with its collector, supervisor, client count as text and balance, plus
 * that balance formatted for display.
 */
namespace JALRONO.Models;

public class RutaModel
{
    public int IdRuta { get; set; }
    public string? NombreRuta { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
    public string? NombreCobrador { get; set; }
    public string? CantidadClientes { get; set; }
    public decimal SaldoPorRuta { get; set; }

    public int IdSupervisor { get; set; }
    public string? NombreSupervisor { get; set; }

    /// <summary>
    /// Uses the current culture's n format, with two decimals under en-US.
    /// </summary>
    public string SaldoPorRutaFormateado => $"{SaldoPorRuta:n}";
}
