namespace JALRONO.Models;

/// <summary>
/// A cash movement: money added ("ENTRADA") or taken out ("SALIDA").
/// </summary>
public class MovimientoCajaModel
{
    /// <summary>
    /// Server key; a listed movement sent back for deletion is found by it.
    /// </summary>
    public int IdMovimientoCaja { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Valor { get; set; }
    public string? Tipo { get; set; }
    public string? Nota { get; set; }
    public string? CodigoUsuarioCreador { get; set; }
    public int IdCobrador { get; set; }
}
