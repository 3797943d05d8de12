/*
 * Sends loan records to a remote HTTP API and reads loans back from it, with every call going
 * through one static HttpClient. The write methods serialize a PrestamoModel to JSON, POST it to
 * an endpoint URL built from App.BaseUrl, and deserialize the reply body into a BaseResponse,
 * either plain or carrying a typed payload. The read methods reset the shared client's Accept
 * header to JSON, append their arguments to a query string, send a GET, and deserialize the body
 * the same way. The HTTP status code is never inspected, so the outcome of a call is carried only
 * by the deserialized BaseResponse.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace JALRONO.Services
{
    /// <summary>
    /// Keeps no per-instance state beyond its endpoint URLs, so any number of instances can coexist
    /// while sharing the single HttpClient below.
    /// </summary>
    public class PrestamoService
    {

        #region Atributos

        /// <summary>
        /// Static, so every PrestamoService instance reuses one client and its connection pool; its
        /// DefaultRequestHeaders are shared by all requests from all instances, including the
        /// POSTs.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Each endpoint URL is computed from App.BaseUrl when an instance is constructed, so an
        /// instance keeps the base URL it saw at creation; the protected setters let a subclass
        /// point a call elsewhere.
        /// </summary>
        protected string EndPointCrearPrestamo { get; set; } = App.BaseUrl + "crearPrestamo";
        protected string EndPointActualizarPrestamo { get; set; } = App.BaseUrl + "actualizarPrestamo";

        protected string EndPointActualizarPrestamoV2 { get; set; } = App.BaseUrl + "actualizarPrestamoV2";
        protected string EndPointEliminarPrestamo { get; set; } = App.BaseUrl + "eliminarPrestamo";
        protected string EndPointEliminarPrestamoV2 { get; set; } = App.BaseUrl + "eliminarPrestamoV2";



        protected string EndPointObtenerPrestamosPorIdCliente { get; set; } = App.BaseUrl + "obtenerPrestamosPorIdCliente";
        protected string EndPointObtenerPrestamosActivosPorIdCliente { get; set; } = App.BaseUrl + "obtenerPrestamosActivosPorIdCliente";
        protected string EndPointObtenerPrestamosPorId { get; set; } = App.BaseUrl + "obtenerPrestamoPorId";

        protected string EndPointObtenerPrestamosPorFechasYCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerPrestamosPorFechasYCodigoUsuarioCreador";

        protected string EndPointActualizarSaldoEnPrestamo { get; set; } = App.BaseUrl + "actualizarSaldoEnPrestamo";

        protected string EndPointActualizarFechaVencimientoPrestamo { get; set; } = App.BaseUrl + "actualizarFechaVencimientoPrestamo";

        /// <summary>
        /// The remote path ends in YIdRuta, matching the IdRuta argument that the method sends
        /// along with the user code.
        /// </summary>
        protected string EndPointObtenerPrestamosYFechasDePagoPorCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerPrestamosYFechasDePagoPorCodigoUsuarioCreadorYIdRuta";

        #endregion

        public async Task<BaseResponse<CrearPrestamoResponse>> CrearActualizarPrestamo(PrestamoModel prestamo)
        {
            // The id decides between creating and updating: IdPrestamo 0 or negative posts to
            // crearPrestamo, while for example IdPrestamo 15 posts to actualizarPrestamo; both
            // replies are read as CrearPrestamoResponse.
            var endpoint = prestamo.IdPrestamo <= 0 ? EndPointCrearPrestamo : EndPointActualizarPrestamo;
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context, so a caller that touches UI state after awaiting must marshal back itself.
            using var httpResponse = await httpClient.PostAsync(new Uri(endpoint), buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            // Whatever body arrives is deserialized, including one sent with an error status;
            // Newtonsoft returns null for an empty body, so callers may receive null instead of a
            // BaseResponse.
            return JsonConvert.DeserializeObject<BaseResponse<CrearPrestamoResponse>>(response);
        }

        /// <summary>
        /// Always posts to the V2 update endpoint, whatever IdPrestamo holds, and expects the
        /// server to answer with the resulting balances in SaldosActualizadosResponse.
        /// </summary>
        public async Task<BaseResponse<SaldosActualizadosResponse>> ActualizarPrestamoV2(PrestamoModel prestamo)
        {
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            using var httpResponse = await httpClient.PostAsync(new Uri(EndPointActualizarPrestamoV2), buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<SaldosActualizadosResponse>>(response);
        }

        /// <summary>
        /// Counterpart of EliminarPrestamo that expects updated balances back instead of a bare
        /// BaseResponse.
        /// </summary>
        public async Task<BaseResponse<SaldosActualizadosResponse>> EliminarPrestamoV2(PrestamoModel prestamo)
        {
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            using var httpResponse = await httpClient.PostAsync(new Uri(EndPointEliminarPrestamoV2), buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<SaldosActualizadosResponse>>(response);
        }

        public async Task<BaseResponse> EliminarPrestamo(PrestamoModel prestamo)
        {
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            // This call and the two below pass the URL as a string, which HttpClient parses
            // itself, whereas the methods above build a Uri first.
            using var httpResponse = await httpClient.PostAsync(EndPointEliminarPrestamo, buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(response);
        }

        /// <summary>
        /// The whole model is posted; which fields the server uses to update the balance is decided
        /// on the server side.
        /// </summary>
        public async Task<BaseResponse> ActualizarSaldoEnPrestamo(PrestamoModel prestamo)
        {
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            using var httpResponse = await httpClient.PostAsync(EndPointActualizarSaldoEnPrestamo, buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(response);
        }

        public async Task<BaseResponse> ActualizarFechaVencimientoPrestamo(PrestamoModel prestamo)
        {
            // Sends the full model, so the caller must set the new due date on the PrestamoModel
            // before calling.
            string json_data = JsonConvert.SerializeObject(prestamo);
            using var buffer = new StringContent(json_data, Encoding.UTF8, "application/json");
            using var httpResponse = await httpClient.PostAsync(EndPointActualizarFechaVencimientoPrestamo, buffer).ConfigureAwait(false);
            using var content = httpResponse.Content;
            string response = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(response);
        }

        public async Task<BaseResponse<List<PrestamoModel>>> ObtenerPrestamosPorIdCliente(string IdCliente)
        {
            // Clearing before adding keeps repeated calls from piling up duplicate
            // application/json entries; the change applies to the shared client and so also to
            // later POSTs.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // IdCliente is concatenated into the query exactly as passed.
            var uri = new Uri(EndPointObtenerPrestamosPorIdCliente + "?IdCliente=" + IdCliente);
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            using var content = response.Content;
            string data = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PrestamoModel>>>(data);
        }

        /// <summary>
        /// Same flow as ObtenerPrestamosPorIdCliente, but against the endpoint that returns only
        /// active loans.
        /// </summary>
        public async Task<BaseResponse<List<PrestamoModel>>> ObtenerPrestamosActivosPorIdCliente(string IdCliente)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var uri = new Uri(EndPointObtenerPrestamosActivosPorIdCliente + "?IdCliente=" + IdCliente);
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            using var content = response.Content;
            string data = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PrestamoModel>>>(data);
        }

        /// <summary>
        /// Returns a single loan rather than a list, and the remote path uses the singular
        /// obtenerPrestamoPorId.
        /// </summary>
        public async Task<BaseResponse<PrestamoModel>> ObtenerPrestamoPorId(string IdPrestamo)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var uri = new Uri(EndPointObtenerPrestamosPorId + "?IdPrestamo=" + IdPrestamo);
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            using var content = response.Content;
            string data = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<PrestamoModel>>(data);
        }

        public async Task<BaseResponse<List<PrestamoModel>>> ObtenerPrestamosPorFechasYCodigoUsuarioCreador(string CodigoUsuarioCreador, string FechaDesde, string FechaHasta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The dates are passed through as the caller formatted them, so the caller must supply
            // the format the server parses.
            var uri = new Uri(EndPointObtenerPrestamosPorFechasYCodigoUsuarioCreador + $"?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaDesde={FechaDesde}&FechaHasta={FechaHasta}");
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            using var content = response.Content;
            string data = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PrestamoModel>>>(data);
        }


        public async Task<BaseResponse<List<PrestamosYFechasDePagoModel>>> ObtenerPrestamosYFechasDePagoPorCodigoUsuarioCreador(string CodigoUsuarioCreador, int IdRuta)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // IdRuta is an int and is written into the query with default integer formatting, for
            // example 7 becomes IdRuta=7.
            var uri = new Uri(EndPointObtenerPrestamosYFechasDePagoPorCodigoUsuarioCreador + $"?CodigoUsuarioCreador={CodigoUsuarioCreador}&IdRuta={IdRuta}");
            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            using var content = response.Content;
            string data = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<PrestamosYFechasDePagoModel>>>(data);
        }
    }
}
