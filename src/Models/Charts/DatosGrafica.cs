/*
 * Holds one chart entry: a text label, never null by default, and an integer value.
 */
namespace JALRONO.Models.Charts
{
    public class DatosGrafica
    {
        public string Nombre { get; set; } = "";
        public int Valor { get; set; }
    }
}
