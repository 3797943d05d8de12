/*
 * Spells out the whole-number part of an amount in Spanish words. Convertir floors the decimal to
 * a long, NumeroALetras splits it recursively into millions, thousands and a rest below one
 * thousand, and the hundreds and tens converters read that rest from word tables.
 */
namespace JALRONO.Helpers
{
    public static class NumeroALetrasHelper
    {
        /// <summary>
        /// Flooring drops the cents, so 1234.99 reads mil doscientos treinta y cuatro; negatives
        /// floor downward, so -1.5 reads menos dos.
        /// </summary>
        public static string Convertir(decimal numero)
        {
            return NumeroALetras((long)Math.Floor(numero));
        }

        /// <summary>
        /// Index 0 maps to an empty string, which is never appended because only nonzero remainders
        /// are converted.
        /// </summary>
        private static readonly string[] Unidades =
        {
            "", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez",
            "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve"
        };

        private static readonly string[] Decenas =
        {
            "", "", "veinte", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa"
        };

        private static readonly string[] Centenas =
        {
            "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos",
            "seiscientos", "setecientos", "ochocientos", "novecientos"
        };

        /// <summary>
        /// Example: 2000100 splits into 2 millions and a rest of 100, giving dos millones cien;
        /// exactly 1000 and 1000000 read mil and un millón. From one trillion upward the digits are
        /// returned unchanged.
        /// </summary>
        private static string NumeroALetras(long valor)
        {
            if (valor == 0) return "cero";
            if (valor < 0) return "menos " + NumeroALetras(Math.Abs(valor));
            if (valor == 100) return "cien";

            if (valor < 1000)
                return ConvertirCentenas((int)valor);

            if (valor < 1_000_000)
            {
                long miles = valor / 1000;
                long resto = valor % 1000;

                var parteMiles = miles == 1 ? "mil" : NumeroALetras(miles) + " mil";

                if (resto > 0)
                    return parteMiles + " " + NumeroALetras(resto);

                return parteMiles;
            }

            if (valor < 1_000_000_000_000)
            {
                long millones = valor / 1_000_000;
                long resto = valor % 1_000_000;

                var parteMillones = millones == 1
                    ? "un millón"
                    : NumeroALetras(millones) + " millones";

                if (resto > 0)
                    return parteMillones + " " + NumeroALetras(resto);

                return parteMillones;
            }

            return valor.ToString();
        }

        private static string ConvertirCentenas(int valor)
        {
            if (valor < 100)
                return ConvertirDecenas(valor);

            if (valor == 100)
                return "cien";

            int centenas = valor / 100;
            // Example: 150 gives ciento cincuenta; 100 alone is caught above as cien.
            int resto = valor % 100;

            if (resto > 0)
                return Centenas[centenas] + " " + ConvertirDecenas(resto);

            return Centenas[centenas];
        }

        private static string ConvertirDecenas(int valor)
        {
            if (valor < 20)
                return Unidades[valor];

            if (valor < 30)
            {
                return valor switch
                {
                    20 => "veinte",
                    21 => "veintiuno",
                    22 => "veintidós",
                    23 => "veintitrés",
                    24 => "veinticuatro",
                    25 => "veinticinco",
                    26 => "veintiséis",
                    27 => "veintisiete",
                    28 => "veintiocho",
                    29 => "veintinueve",
                    _ => ""
                };
            }

            // From 30 up, tens and units are joined with y: 45 gives cuarenta y cinco.
            int decenas = valor / 10;
            int unidad = valor % 10;

            if (unidad > 0)
                return Decenas[decenas] + " y " + Unidades[unidad];

            return Decenas[decenas];
        }
    }
}
