/*
 * Client for expense (gasto) endpoints: creating or updating an expense, deleting one, and listing
 * expenses in a date range either by creator user code or by cobrador id. Writes post the
 * GastoModel as JSON to a URL chosen from App.BaseUrl; listings GET with query parameters after
 * resetting the shared static client's Accept header. Responses are parsed with Newtonsoft.Json
 * into BaseResponse, whatever the status code.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System;

namespace JALRONO.Services
{
    public class GastoService
    {
        private static readonly HttpClient httpClient = new HttpClient();
        protected string EndPointObtenerGastosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerGastosPorFechasYCodigoUsuarioCreador";
        protected string EndPointObtenerGastosPorFechasYIdCobrador { get; set; } = App.BaseUrl + "obtenerGastosPorFechasYIdCobrador";
        protected string EndPointEliminarGasto { get; set; } = App.BaseUrl + "eliminarGasto";

        /// <summary>
        /// IdGasto of zero or below posts to crearGasto, a positive id to actualizarGasto: 0
        /// creates, 15 updates. The endpoint is rebuilt on each call rather than stored in a
        /// property.
        /// </summary>
        public async Task<BaseResponse> CrearActualizarGasto(GastoModel gasto)
        {
            var endpointBase = gasto.IdGasto <= 0 ? App.BaseUrl + "crearGasto" : App.BaseUrl + "actualizarGasto";
            var json = JsonConvert.SerializeObject(gasto);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(endpointBase, content).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The whole model is posted to the delete endpoint, not just its id.
        /// </summary>
        public async Task<BaseResponse> EliminarGasto(GastoModel gasto)
        {
            var json = JsonConvert.SerializeObject(gasto);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(EndPointEliminarGasto, content).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The three strings are inserted into the query exactly as passed, so the caller supplies
        /// the dates already in the format the server expects.
        /// </summary>
        public async Task<BaseResponse<List<GastoModel>>> ObtenerGastosPorFechasYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await httpClient.GetAsync(
                new System.Uri($"{EndPointObtenerGastosPorFechasYCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}")
            ).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<GastoModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Same shape as the creator-code listing, keyed by cobrador id; the integer is written as
        /// plain digits.
        /// </summary>
        public async Task<BaseResponse<List<GastoModel>>> ObtenerGastosPorFechasYIdCobrador(int _idCobrador, string FechaDesde, string FechaHasta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await httpClient.GetAsync(
                new System.Uri($"{EndPointObtenerGastosPorFechasYIdCobrador}?IdCobrador={_idCobrador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}")
            ).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<GastoModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
