/*
 * Calls the backend's supervisor endpoints. Each method joins App.BaseUrl with a fixed action
 * name, sends supervisor data either as a JSON POST body or as a GET query string, and
 * deserializes the response text with Newtonsoft into BaseResponse or BaseResponse of T. No HTTP
 * status check is made, so the caller learns the outcome from the deserialized response or from an
 * exception. All methods share one static HttpClient. The GET methods reset its default Accept
 * header to application/json before each request, and that header then also applies to later POSTs
 * on the same client.
 */
using Newtonsoft.Json;
using System.Text;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services
{
    public class SupervisorService
    {

        /// <summary>
        /// Endpoint URLs are computed from App.BaseUrl when the instance is constructed, so a later
        /// change to App.BaseUrl does not reach an existing service. Their protected setters let a
        /// subclass redirect them.
        /// </summary>
        protected string BaseUrlObtenerSupervisor { get; set; } = $"{App.BaseUrl}obtenerSupervisor";
        protected string BaseUrlObtenerSupervisorPorUsuario { get; set; } = $"{App.BaseUrl}obtenerSupervisorPorUsuario";

        protected string BaseUrlObtenerSupervisoresPorCodigoJefe { get; set; } = $"{App.BaseUrl}obtenerSupervisoresPorCodigoJefe";

        protected string EndPointActualizarDeviceIdSupervisor { get; set; } = $"{App.BaseUrl}actualizarDeviceIdSupervisor";

        protected string BaseUrlBorrarDeviceSupervisor { get; set; } = $"{App.BaseUrl}borrarDeviceSupervisor";

        protected string BaseUrlEliminarSupervisor { get; set; } = $"{App.BaseUrl}eliminarSupervisor";

        /// <summary>
        /// Being static, every SupervisorService instance reuses this one client and its
        /// connections, and a header change made by any method is seen by all of them.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
       

        public async Task<BaseResponse> CrearActualizarSupervisor(SupervisorModel _supervisor)
        {
            // An IdSupervisor of zero or below is treated as new and posted to crearSupervisor; a
            // positive id, for example 5, is posted to actualizarSupervisor.
            var url = _supervisor.IdSupervisor <= 0 ? App.BaseUrl + "crearSupervisor" : App.BaseUrl + "actualizarSupervisor";
            var json_str = JsonConvert.SerializeObject(_supervisor);
            using var json = new StringContent(json_str, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(url, json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Newtonsoft returns null for an empty body; the ! only silences the compiler, so
                // a caller can still receive null.
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        public async Task<BaseResponse<SupervisorModel>> ObtenerSupervisor(SupervisorModel _supervisor)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Credentials are escaped and sent as query parameters; a null user or password
            // becomes an empty value instead of throwing.
            var url = new Uri(BaseUrlObtenerSupervisor +
               $"?Usuario={Uri.EscapeDataString(_supervisor.UsuarioApp ?? string.Empty)}" +
               $"&Password={Uri.EscapeDataString(_supervisor.PasswordApp ?? string.Empty)}");

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse<SupervisorModel>?>(respuesta)!;
            }
        }

        public async Task<BaseResponse<SupervisorModel>> ObtenerSupervisorPorUsuario(string usuarioApp)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            var url = new Uri(BaseUrlObtenerSupervisorPorUsuario +
               $"?Usuario={usuarioApp}");

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse<SupervisorModel>?>(respuesta)!;
            }
        }

        /// <summary>
        /// The supervisors for one codigoJefe come back as a list inside a single BaseResponse.
        /// </summary>
        public async Task<BaseResponse<List<SupervisorModel>>> ObtenerSupervisoresPorCodigoJefe(string codigoJefe)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            var url = new Uri(BaseUrlObtenerSupervisoresPorCodigoJefe +
               $"?CodigoJefe={codigoJefe}");

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse<List<SupervisorModel>>?>(respuesta)!;
            }
        }

        /// <summary>
        /// Serializes the whole model, not just a device field, so every property of miSupervisor
        /// is sent.
        /// </summary>
        public async Task<BaseResponse> ActualizarDeviceIdSupervisor(SupervisorModel miSupervisor)
        {
            var cuerpoJson = JsonConvert.SerializeObject(miSupervisor);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(EndPointActualizarDeviceIdSupervisor, json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        /// <summary>
        /// Same whole-model POST as ActualizarDeviceIdSupervisor, sent to borrarDeviceSupervisor
        /// instead.
        /// </summary>
        public async Task<BaseResponse> BorrarDeviceSupervisor(SupervisorModel miSupervisor)
        {
            var cuerpoJson = JsonConvert.SerializeObject(miSupervisor);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(BaseUrlBorrarDeviceSupervisor, json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }

        }

        /// <summary>
        /// Same whole-model POST pattern, sent to eliminarSupervisor.
        /// </summary>
        public async Task<BaseResponse> EliminarSupervisor(SupervisorModel miSupervisor)
        {
            var cuerpoJson = JsonConvert.SerializeObject(miSupervisor);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(BaseUrlEliminarSupervisor, json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

    }
}
