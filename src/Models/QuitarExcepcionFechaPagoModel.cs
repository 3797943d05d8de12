/*
 * Identifies one loan exception date to remove, sent with the weekend flags.
 */
namespace JALRONO.Models;

public class QuitarExcepcionFechaPagoModel
{
    public int IdPrestamo { get; set; }
    public DateTime Fecha { get; set; }
    public bool OmitirSabados { get; set; }
    public bool OmitirDomingos { get; set; }
}
