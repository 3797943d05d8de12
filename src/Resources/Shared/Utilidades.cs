/*
 * Provides two helpers: a lowercase hex SHA-256 digest of a string, and a date advance that counts
 * days forward but does not count the hop off a Saturday.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace JALRONO.Resources.Shared
{
    public class Utilidades
    {
        /// <summary>
        /// Returns 64 hex characters, two per hash byte via the x2 format.
        /// </summary>
        public string GetSha256(string password)
        {
            SHA256 sha256Hash = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[]? hash = null;
            StringBuilder sb = new StringBuilder();
            hash = sha256Hash.ComputeHash(encoding.GetBytes(password));
            for (int i = 0; i < hash.Length; i++) sb.AppendFormat("{0:x2}", hash[i]);
            return sb.ToString();
        }

        public static DateTime ObtenerDiasDePagoSinDomingo(int espera, DateTime fechaPrestamo)
        {
            DateTime fecha = fechaPrestamo;
            var diasContados = 0;
            // Example: Friday with espera 2 goes to Saturday, then uncounted to Sunday, then to
            // Monday; espera of zero or less returns fechaPrestamo unchanged.
            while (diasContados < espera)
            {
                while (fecha.DayOfWeek == DayOfWeek.Saturday)
                    fecha = fecha.AddDays(1);

                fecha = fecha.AddDays(1);
                diasContados++;
            }
            return fecha;
        }
    }
}
