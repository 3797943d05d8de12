/*
 * Carries a loan id with its holiday, Saturday and Sunday omission flags.
 */
namespace JALRONO.Models;

public class ActualizarOmitirFestivosModel
{
    public int IdPrestamo { get; set; }
    public bool OmitirFestivos { get; set; }
    public bool OmitirSabados { get; set; }
    public bool OmitirDomingos { get; set; }
}
