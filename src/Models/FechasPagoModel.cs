namespace JALRONO.Models;

/// <summary>
/// Payment schedule of a loan.
/// </summary>
public class FechasPagoModel
{
    public int IdPrestamo { get; set; }
    /// <summary>
    /// Comma-separated "yyyy-MM-dd" dates in ascending order; the last one is the due date.
    /// </summary>
    public string? Fechas { get; set; }
    public bool OmitirSabados { get; set; }
    public bool OmitirDomingos { get; set; }
}
