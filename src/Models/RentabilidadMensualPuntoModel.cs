/*
 * Holds one month's chart point: interest, expenses and net profit figures.
 */
namespace JALRONO.Models;

public class RentabilidadMensualPuntoModel
{
    public string Mes { get; set; }
    public double Intereses { get; set; }
    public double Gastos { get; set; }
    public double UtilidadNeta { get; set; }
}
