/*
 * Creates, updates and fetches the general configuration record through the remote API. Create and
 * update serialize the whole ConfiguracionGeneralModel as a JSON POST body. The fetch uses only
 * the model's CodigoUsuarioCreador as a query parameter. One static HttpClient serves all
 * instances, and every reply body is deserialized into a BaseResponse whatever the HTTP status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Net.Http.Headers;

namespace JALRONO.Services
{
    public class ConfiguracionGeneralService
    {
        /// <summary>
        /// The Accept header set in ObtenerConfiguracionGeneral stays on this shared client for
        /// every later request, POSTs included.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        protected string EndPointCrearConfiguracionGeneral { get; set; } = App.BaseUrl + "crearConfiguracionGeneral";
        protected string EndPointActualizarConfiguracionGeneral { get; set; } = App.BaseUrl + "actualizarConfiguracionGeneral";
        protected string EndPointObtenerConfiguracionGeneral { get; set; } = App.BaseUrl + "obtenerConfiguracionGeneral";


        /// <summary>
        /// The caller gets the server's BaseResponse. JsonConvert throws if the body is not valid
        /// JSON, such as an HTML error page, and that exception reaches the caller.
        /// </summary>
        public async Task<BaseResponse> CrearConfiguracionGeneral(ConfiguracionGeneralModel configuracionGeneral)
        {
            var uri = new Uri(EndPointCrearConfiguracionGeneral);
            var json = JsonConvert.SerializeObject(configuracionGeneral);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
            var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(jsonString);

        }



        /// <summary>
        /// Identical to CrearConfiguracionGeneral apart from the route, so nothing on the client
        /// side distinguishes a new record from an existing one.
        /// </summary>
        public async Task<BaseResponse> ActualizarConfiguracionGeneral(ConfiguracionGeneralModel configuracionGeneral)
        {
            var uri = new Uri(EndPointActualizarConfiguracionGeneral);
            var json = JsonConvert.SerializeObject(configuracionGeneral);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
            var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
        }

        public async Task<BaseResponse<ConfiguracionGeneralModel>> ObtenerConfiguracionGeneral(ConfiguracionGeneralModel _configuracionGeneral)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Only CodigoUsuarioCreador is sent and the model's other fields are ignored. For
            // example, the value "U7" yields ?CodigoUsuarioCreador=U7.
            var request = new Uri(EndPointObtenerConfiguracionGeneral + "?CodigoUsuarioCreador=" + _configuracionGeneral.CodigoUsuarioCreador);

            using var response = await httpClient.GetAsync(request).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<ConfiguracionGeneralModel>>(json);
        }
    }
}
