namespace JALRONO.Models;

/// <summary>
/// Dates on which a loan is not collected, added in one call.
/// </summary>
public class ExcepcionFechaPagoModel
{
    public int IdPrestamo { get; set; }
    public List<DateTime>? Fechas { get; set; }
    public bool OmitirSabados { get; set; }
    public bool OmitirDomingos { get; set; }
}
