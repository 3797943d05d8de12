/*
 * Formats an amount as whole Colombian pesos: the pattern rounds off decimals, groups thousands
 * with the es-CO separator and appends COP, so 1234567.6 becomes $1.234.568 COP. With
 * mostrarSigno, zero and positive values get a leading plus.
 */
using System.Globalization;

namespace JALRONO.Helpers
{
    public static class ReferidosMonedaHelper
    {
        // Culture for Colombian Peso: es-CO
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-CO");

        /// <summary>
        /// Formato: $0 COP
        /// </summary>
        public static string Formatear(double valor, bool mostrarSigno = false)
        {
            var cop = valor.ToString(mostrarSigno ? "+$#,0;-$#,0" : "$#,0;-$#,0", Cultura);
            return cop + " COP";
        }
    }
}
