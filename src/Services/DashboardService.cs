/*
 * Fetches dashboard figures from the remote API: client information, collected interest, expenses
 * and a monthly profitability trend. Two methods build GET query strings and reset the Accept
 * header first. The other two post an anonymous object whose property names become the JSON keys.
 * All four use one HttpClient static to the class, and each reply body is deserialized into a
 * typed BaseResponse without looking at the status code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.ViewModels;
using System.Net.Http.Headers;
using System.Text;

namespace JALRONO.Services
{
    public class DashboardService
    {
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Although the property is named for the dashboard, it points at the
        /// obtenerInformacionClientes route.
        /// </summary>
        protected string EndPointObtenerDatosDashboard { get; set; } = App.BaseUrl + "obtenerInformacionClientes";

        public async Task<BaseResponse<List<InformacionClientesResponse>>> ObtenerInformacionClientes(string CodigoUsuarioCreador)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The creator code is appended unencoded as the only query parameter.
            string uriString = EndPointObtenerDatosDashboard + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador;
            var uri = new Uri(uriString);

            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<InformacionClientesResponse>>>(json);
        }

        public async Task<BaseResponse<InteresesCobradosResponse>> ObtenerInteresesCobrados(string codigoUsuarioCreador, string fechaDesde, string fechaHasta, string idRuta)
        {
            // Anonymous type members take the parameter names, so the body keys are
            // codigoUsuarioCreador, fechaDesde, fechaHasta and idRuta. The dates travel as the
            // caller's strings, with no formatting applied here.
            var payload = new
            {
                codigoUsuarioCreador,
                fechaDesde,
                fechaHasta,
                idRuta
            };
            string json = JsonConvert.SerializeObject(payload);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            var uri = new Uri(App.BaseUrl + "obtenerInteresesCobrados");
            using var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<InteresesCobradosResponse>>(responseJson);
        }


        public async Task<BaseResponse<GastosMesResponse>> ObtenerGastosPorMesYIdRuta(string codigoUsuario, string fechaDesde, string fechaHasta, string idRuta)
        {
            // Explicit names map the codigoUsuario parameter onto the codigoUsuarioCreador key,
            // giving the same body shape as ObtenerInteresesCobrados.
            var payload = new
            {
                codigoUsuarioCreador = codigoUsuario,
                fechaDesde = fechaDesde,
                fechaHasta = fechaHasta,
                idRuta = idRuta
            };

            var json = JsonConvert.SerializeObject(payload);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // The string overload of PostAsync is used here, so no Uri is built beforehand.
            using var response = await httpClient.PostAsync(App.BaseUrl + "obtenerGastosPorMesYIdRuta", content).ConfigureAwait(false);
            var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<GastosMesResponse>>(jsonString);
        }

        /// <summary>
        /// Meses defaults to 6, and idRuta is nullable so the route filter can be left out.
        /// </summary>
        public async Task<BaseResponse<List<RentabilidadMensualPuntoModel>>> ObtenerRentabilidadMensualTendencia(
            string codigoUsuarioCreador,
            string mesReferencia,
            int meses = 6,
            int? idRuta = null)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Values are interpolated unencoded, so with the defaults the query ends in &Meses=6.
            string urlString = $"{App.BaseUrl}obtenerRentabilidadMensualTendencia?CodigoUsuarioCreador={codigoUsuarioCreador}&MesReferencia={mesReferencia}&Meses={meses}";
            // IdRuta is added only when supplied: idRuta 3 appends &IdRuta=3, while null omits the
            // parameter rather than sending an empty one.
            if (idRuta.HasValue)
            {
                urlString += $"&IdRuta={idRuta.Value}";
            }

            var uri = new Uri(urlString);
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<RentabilidadMensualPuntoModel>>>(json);
        }
    }
}
