using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace JALRONO.Services
{
    /// <summary>
    /// Licence check against the server, with a static client separate from the other services.
    /// </summary>
    public class LicenciaService
    {
        // HttpClient estático — no se instancia por llamada
        private static readonly HttpClient httpClient = new HttpClient();

        protected string EndPointVerificarLicencia { get; set; } = App.BaseUrl + "verificarLicencia";

        /// <summary>
        /// Verifica si la licencia del usuario actual está vigente.
        /// En caso de error de red devuelve true (fail-open).
        /// </summary>
        public async Task<bool> EsLicenciaVigenteAsync()
        {
            try
            {
                // The role stored in Preferences picks the query parameter. Cobrador and
                // Supervisor ids default to 0 when missing, and 0 is still sent.
                var preRol = Preferences.Get("PreRolLogueado", "");
                var queryParam = preRol switch
                {
                    "Jefe"       => "CodigoUsuarioCreador=" + Uri.EscapeDataString(Preferences.Get("PreCodUsuarioLogueado", "")),
                    "Cobrador"   => "IdCobrador=" + Preferences.Get("PreIdCobradorLogueado", 0),
                    "Supervisor" => "IdSupervisor=" + Preferences.Get("PreIdUsuario", 0),
                    _            => (string?)null
                };

                // queryParam is null only for an empty or unrecognized role, and such users are
                // treated as licensed without a request.
                if (string.IsNullOrEmpty(queryParam))
                    return true;

                var uri      = new Uri(EndPointVerificarLicencia + "?" + queryParam);
                // Only a 402 response means expired. Any other status, including other 4xx and 5xx
                // codes, returns true.
                using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

                // 402 = licencia vencida desde el servidor
                return response.StatusCode != System.Net.HttpStatusCode.PaymentRequired;
            }
            catch
            {
                // Sin red u otro error: no bloqueamos la operación
                return true;
            }
        }
    }
}
