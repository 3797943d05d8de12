using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace JALRONO.Resources.Shared
{
    public class Utilidades
    {
        public string GetSha256(string password)
        {
            SHA256 sha256Hash = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[]? stream = null;
            StringBuilder sb = new StringBuilder();
            stream = sha256Hash.ComputeHash(encoding.GetBytes(password));
            for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }

        public static DateTime ObtenerDiasDePagoSinDomingo(int espera, DateTime fechaPrestamo)
        {
            DateTime xfechaPrestamo = fechaPrestamo;
            var xitem = 0;
            while (xitem < espera)
            {
                while (xfechaPrestamo.DayOfWeek == DayOfWeek.Saturday)
                    xfechaPrestamo = xfechaPrestamo.AddDays(1);

                xfechaPrestamo = xfechaPrestamo.AddDays(1);
                xitem++;
            }
            return xfechaPrestamo;
        }
    }
}
