/*
 * Creates, updates and reads back a ConfigInicialModel through the remote API. Create and update
 * post the whole model as JSON, while the read sends a GET whose query carries
 * CodigoUsuarioCreador and IdCobrador. All three calls go through one HttpClient static to the
 * class, and each deserializes the reply body into a BaseResponse without checking the status
 * code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Net.Http.Headers;

namespace JALRONO.Services
{
    public class ConfigInicialService
    {
        /// <summary>
        /// Shared by all instances, so the Accept header set by ObtenerMiConfigInicial persists on
        /// it and is also sent with later POSTs.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        protected string EndPointCrearConfigInicial { get; set; } = App.BaseUrl + "crearConfigInicial";
        protected string EndPointActualizarConfigInicial { get; set; } = App.BaseUrl + "actualizarConfigInicial";
        protected string EndPointObtenerMiConfigInicial { get; set; } = App.BaseUrl + "obtenerConfigInicial";


        public async Task<BaseResponse> CrearConfigInicial(ConfigInicialModel configInicial)
        {
            // new Uri throws UriFormatException if App.BaseUrl plus the route is not an absolute
            // address.
            var uri = new Uri(EndPointCrearConfigInicial);

            var json = JsonConvert.SerializeObject(configInicial);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
            var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
        }

        public async Task<BaseResponse<ConfigInicialModel>> ObtenerMiConfigInicial(ConfigInicialModel _configInicial)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Both values are interpolated in their default string form. For example,
            // CodigoUsuarioCreador "U7" and IdCobrador 3 give
            // ?CodigoUsuarioCreador=U7&IdCobrador=3, and a null value leaves that parameter empty.
            var request = new Uri($"{EndPointObtenerMiConfigInicial}?CodigoUsuarioCreador={_configInicial.CodigoUsuarioCreador}&IdCobrador={_configInicial.IdCobrador}");

            using var response = await httpClient.GetAsync(request).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<ConfigInicialModel>>(json);
        }

        /// <summary>
        /// Same flow as CrearConfigInicial, differing only in the route the model is posted to.
        /// </summary>
        public async Task<BaseResponse> ActualizarConfigInicial(ConfigInicialModel configInicial)
        {
            var uri = new Uri(EndPointActualizarConfigInicial);

            var json = JsonConvert.SerializeObject(configInicial);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
            var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(jsonString);
        }
    }
}
