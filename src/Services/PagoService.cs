/*
 * Wraps the payment endpoints of the remote API: creating, updating and deleting payments,
 * deleting the payments of a loan, and querying payments, dashboard totals, route totals and
 * today's payments. Write methods serialize a PagoModel or PrestamoModel into a UTF-8 JSON POST
 * body; read methods append a query string to the endpoint URL and issue a GET. Each method reads
 * the reply as text and parses it with Newtonsoft.Json into a BaseResponse, the V2 variants
 * carrying a SaldosActualizadosResponse. All calls share one static HttpClient, and
 * ConfigureAwait(false) lets continuations run off the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services
{
	public class PagoService
	{
        //HttpClient es thread-safe y debe reutilizarse, no crear uno nuevo por cada llamada
        private static readonly HttpClient httpClient = new HttpClient();

        #region Declaración de variables

        /// <summary>
        /// Endpoint URLs are App.BaseUrl plus an action name; some property names differ from the
        /// action they point to, so check the string, not the name, when adding a call.
        /// </summary>
        protected string EndPointEliminarPago { get; set; } = App.BaseUrl + "eliminarPago";
        protected string EndPointEliminarPagoV2 { get; set; } = App.BaseUrl + "eliminarPagoV2";
        protected string EndPointActualizarPagoV2 { get; set; } = App.BaseUrl + "actualizarPagoV2";
        protected string EndPointObtenerPagosPorIdPrestamo { get; set; } = App.BaseUrl + "obtenerPagosPorIdPrestamo";
        protected string EndPointObtenerPagosPorIdsPrestamos { get; set; } = App.BaseUrl + "obtenerPagosPorIdPrestamoMorosos";
        protected string EndPointObtenerPagosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerPagosPorFechasYCodigoUsuarioCreador";
        protected string EndPointEliminarPagosPorIdPrestamo { get; set; } = App.BaseUrl + "eliminarPagosPorIdPrestamo";
        protected string EndPointObtenerTotalPagosDashboard { get; set; } = App.BaseUrl + "obtenerTotalPagosDashboard";
        protected string EndPointVerificarPagosHoy { get; set; } = App.BaseUrl + "verificarPagosHoy";
        protected string EndPointVerificarPagosHoyPorIdPrestamo { get; set; } = App.BaseUrl + "verificarPagosHoyPorIdPrestamo";
        protected string EndPointObtenerTotalPagosPorIdRuta { get; set; } = App.BaseUrl + "obtenerTotalPagosDelDiaPorIdRuta";

        #endregion

        #region Códigos para insertar, eliminar y actualizar datos

        /// <summary>
        /// Picks the endpoint from the id: an IdPago of 0 or less means a new payment and goes to
        /// crearPago, while any positive id, such as 15, goes to actualizarPago. These two URLs are
        /// built inline rather than kept as properties.
        /// </summary>
        public async Task<BaseResponse> CrearActualizarPago(PagoModel _pago)
        {
            var endpoint = _pago.IdPago <= 0 ? App.BaseUrl + "crearPago" : App.BaseUrl + "actualizarPago";

            var enviar = JsonConvert.SerializeObject(_pago);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await httpClient.PostAsync(endpoint, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
        }

        /// <summary>
        /// Unlike CrearActualizarPago, this posts to actualizarPagoV2 whatever IdPago holds and
        /// parses the reply as a SaldosActualizadosResponse, so the caller gets balances along with
        /// the status.
        /// </summary>
        public async Task<BaseResponse<SaldosActualizadosResponse>> ActualizarPagoV2(PagoModel _pago)
        {
            var enviar = JsonConvert.SerializeObject(_pago);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await httpClient.PostAsync(EndPointActualizarPagoV2, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<SaldosActualizadosResponse>>(respuesta);
        }

        /// <summary>
        /// EliminarPago and EliminarPagoV2 post the same serialized payment; they differ only in
        /// endpoint and in whether the reply carries a SaldosActualizadosResponse.
        /// </summary>
        public async Task<BaseResponse> EliminarPago(PagoModel _pago)
        {
            var enviar = JsonConvert.SerializeObject(_pago);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarPago, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
        }

        public async Task<BaseResponse<SaldosActualizadosResponse>> EliminarPagoV2(PagoModel _pago)
        {
            var enviar = JsonConvert.SerializeObject(_pago);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarPagoV2, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<SaldosActualizadosResponse>>(respuesta);
        }

        /// <summary>
        /// Posts the full serialized PrestamoModel, not a PagoModel, to the endpoint that removes a
        /// loan's payments.
        /// </summary>
        public async Task<BaseResponse> EliminarPagosPorIdPrestamo(PrestamoModel prestamo)
        {
            var enviar = JsonConvert.SerializeObject(prestamo);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarPagosPorIdPrestamo, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
        }

        #endregion

        #region Obtener datos

        public async Task<BaseResponse<List<PagoModel>>> ObtenerPagosPorIdPrestamo(string IdPrestamo)
        {
            // Clearing before adding keeps the shared client's Accept header at a single
            // application/json entry no matter how many calls have run.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri url = new Uri(EndPointObtenerPagosPorIdPrestamo + "?IdPrestamo=" + IdPrestamo);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PagoModel>>>(json);
        }

        public async Task<BaseResponse<List<PagoModel>>> ObtenerPagosPorIdsPrestamos(IEnumerable<string> idsPrestamos)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Ids are joined with commas and no spaces, e.g. "4" and "9" become IdsPrestamos=4,9;
            // an empty sequence sends IdsPrestamos= with nothing after it, and a null sequence
            // makes string.Join throw before any request.
            string idsPrestamosConComas = string.Join(",", idsPrestamos);
            Uri url = new Uri(EndPointObtenerPagosPorIdsPrestamos + "?IdsPrestamos=" + idsPrestamosConComas);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PagoModel>>>(json);
        }

        public async Task<BaseResponse<List<PagoModel>>> ObtenerPagosPorFechaYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The three strings go into the query unchanged, so the date format is whatever the
            // caller passes and the endpoint must accept.
            Uri url = new Uri($"{EndPointObtenerPagosPorFechasYCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PagoModel>>>(json);
        }

        public async Task<BaseResponse<ValorCobradoResponse>> ObtenerTotalPagosDashboard(string CodigoUsuarioCreador, string FechaActual)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The endpoint path and the interpolated query are concatenated into
            // ?CodigoUsuarioCreador=…&FechaActual=…, and the reply is parsed as a
            // ValorCobradoResponse.
            Uri url = new Uri(EndPointObtenerTotalPagosDashboard + $"?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaActual={FechaActual}");
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<ValorCobradoResponse>>(json);
        }

        /// <summary>
        /// VerificarPagosHoy and VerificarPagosHoyPorIdCredito share a response type and differ
        /// only in endpoint and query key: IdCliente here, IdPrestamo in the next method.
        /// </summary>
        public async Task<BaseResponse<VerificarPagosHoyResponse>> VerificarPagosHoy(string IdCliente)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri url = new Uri(EndPointVerificarPagosHoy + "?IdCliente=" + IdCliente);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<VerificarPagosHoyResponse>>(json);
        }

        public async Task<BaseResponse<VerificarPagosHoyResponse>> VerificarPagosHoyPorIdCredito(string IdPrestamo)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri url = new Uri(EndPointVerificarPagosHoyPorIdPrestamo + "?IdPrestamo=" + IdPrestamo);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<VerificarPagosHoyResponse>>(json);
        }

        public async Task<BaseResponse<TotalPagosRutaModel>> ObtenerTotalPagosPorRuta(string CodigoUsuarioCreador, string IdRuta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Both the creator code and the route id go into the query string as received, with no
            // escaping.
            Uri url = new Uri(EndPointObtenerTotalPagosPorIdRuta + $"?CodigoUsuarioCreador={CodigoUsuarioCreador}&IdRuta={IdRuta}");
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Here too the body is parsed without looking at the status code, so an error reply
            // reaches the caller only through the parsed BaseResponse or a parse exception.
            return JsonConvert.DeserializeObject<BaseResponse<TotalPagosRutaModel>>(json);
        }

        #endregion
    }
}
