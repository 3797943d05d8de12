/*
 * Client for the payment-date schedule endpoints of a loan: creating and updating the schedule,
 * reading it, adding and removing date exceptions, choosing whether holidays, Saturdays and
 * Sundays are skipped, and reading holidays, migration state and country settings. Writes
 * serialize a model to JSON and POST it; reads build a query string and GET it, first resetting
 * the shared client's Accept header to application/json. All calls go through one static
 * HttpClient and deserialize the body into a BaseResponse with Newtonsoft.Json, without looking at
 * the status code. Only ObtenerFestivosEnRango accepts a cancellation token.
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
    public class FechasPagoService
    {
        /// <summary>
        /// Shared by every instance; the GET methods modify its default Accept header, which then
        /// also travels with the POSTs that follow.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// These endpoint URLs are settable, so a derived class can point a single call at another
        /// route; the defaults are computed from App.BaseUrl at construction.
        /// </summary>
        protected string EndPointCrearFechasPago { get; set; } = App.BaseUrl + "crearFechasPago";
        protected string EndPointObtenerFechasPagoPorIdPrestamo { get; set; } = App.BaseUrl + "obtenerFechasPagoPorIdPrestamo";
        protected string EndPointActualizarFechasPago { get; set; } = App.BaseUrl + "actualizarFechasPago";
        protected string EndPointAgregarExcepcionFechaPago { get; set; } = App.BaseUrl + "agregarExcepcionFechaPago";
        protected string EndPointFestivosDelCredito { get; set; } = App.BaseUrl + "festivosDelCredito";
        protected string EndPointExcepcionesFechaPago { get; set; } = App.BaseUrl + "excepcionesFechaPago";
        protected string EndPointQuitarExcepcionFechaPago { get; set; } = App.BaseUrl + "quitarExcepcionFechaPago";
        protected string EndPointActualizarOmitirFestivosCredito { get; set; } = App.BaseUrl + "actualizarOmitirFestivosCredito";
        protected string EndPointCuentaMigradaFechasPago { get; set; } = App.BaseUrl + "cuentaMigradaFechasPago";
        protected string EndPointFestivosEnRango { get; set; } = App.BaseUrl + "festivosEnRango";
        protected string EndPointActualizarPaisCuenta { get; set; } = App.BaseUrl + "actualizarPaisCuenta";
        protected string EndPointActualizarPaisCobrador { get; set; } = App.BaseUrl + "actualizarPaisCobrador";


        /// <summary>
        /// Sends the whole FechasPagoModel as JSON; creating and updating differ only in the
        /// endpoint used.
        /// </summary>
        public async Task<BaseResponse> CrearFechasPago(FechasPagoModel fechasPago)
        {
            var json = JsonConvert.SerializeObject(fechasPago);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointCrearFechasPago, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<BaseResponse> ActualizarFechasPago(FechasPagoModel misFechasPago)
        {
            var json = JsonConvert.SerializeObject(misFechasPago);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointActualizarFechasPago, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The integer goes straight into the query, so IdPrestamo 42 produces "?IdPrestamo=42".
        /// </summary>
        public async Task<BaseResponse<FechasPagoModel>> ObtenerFechasPagoPorIdPrestamo(int IdPrestamo)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var uri = new Uri($"{EndPointObtenerFechasPagoPorIdPrestamo}?IdPrestamo={IdPrestamo}");

            using var response = await httpClient
                .GetAsync(uri)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<FechasPagoModel>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Posts the exception model as is and returns the server's ExcepcionFechaPagoResultado,
        /// the same result type used when removing an exception or changing the skip flags.
        /// </summary>
        public async Task<BaseResponse<ExcepcionFechaPagoResultado>> AgregarExcepcionFechaPago(ExcepcionFechaPagoModel excepcion)
        {
            var json = JsonConvert.SerializeObject(excepcion);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointAgregarExcepcionFechaPago, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<ExcepcionFechaPagoResultado>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<BaseResponse<InfoCronogramaCreditoModel>> ObtenerFestivosDelCredito(
            int idPrestamo, bool omitirSabados, bool omitirDomingos)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Booleans are written with bool.ToString, so the query carries "True" or "False", for
            // example "?IdPrestamo=42&OmitirSabados=True&OmitirDomingos=False".
            var uri = new Uri($"{EndPointFestivosDelCredito}?IdPrestamo={idPrestamo}&OmitirSabados={omitirSabados}&OmitirDomingos={omitirDomingos}");

            using var response = await httpClient
                .GetAsync(uri)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<InfoCronogramaCreditoModel>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Returns the list of exceptions stored for the loan, wrapped in a BaseResponse.
        /// </summary>
        public async Task<BaseResponse<List<ExcepcionFechaPagoGuardadaModel>>> ObtenerExcepcionesFechaPago(int idPrestamo)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var uri = new Uri($"{EndPointExcepcionesFechaPago}?IdPrestamo={idPrestamo}");

            using var response = await httpClient
                .GetAsync(uri)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ExcepcionFechaPagoGuardadaModel>>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Identifies the exception to remove by loan and date, and sends the current Saturday and
        /// Sunday skip flags along with it in the body.
        /// </summary>
        public async Task<BaseResponse<ExcepcionFechaPagoResultado>> QuitarExcepcionFechaPago(
            int idPrestamo, DateTime fecha, bool omitirSabados, bool omitirDomingos)
        {
            var body = new QuitarExcepcionFechaPagoModel
            {
                IdPrestamo = idPrestamo,
                Fecha = fecha,
                OmitirSabados = omitirSabados,
                OmitirDomingos = omitirDomingos
            };

            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointQuitarExcepcionFechaPago, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<ExcepcionFechaPagoResultado>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The three flags are sent together, so a caller that changes one must still pass the
        /// current values of the other two.
        /// </summary>
        public async Task<BaseResponse<ExcepcionFechaPagoResultado>> ActualizarOmitirFestivosCredito(
            int idPrestamo,
            bool omitirFestivos,
            bool omitirSabados,
            bool omitirDomingos)
        {
            var body = new ActualizarOmitirFestivosModel
            {
                IdPrestamo = idPrestamo,
                OmitirFestivos = omitirFestivos,
                OmitirSabados = omitirSabados,
                OmitirDomingos = omitirDomingos
            };

            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointActualizarOmitirFestivosCredito, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<ExcepcionFechaPagoResultado>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<BaseResponse<CuentaMigradaModel>> ObtenerCuentaMigrada(string codigoUsuario)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Unlike the company service, the code is not null-coalesced here, and
            // Uri.EscapeDataString throws ArgumentNullException on null, so codigoUsuario must not
            // be null.
            var uri = new Uri(EndPointCuentaMigradaFechasPago + "?CodigoUsuario=" + System.Uri.EscapeDataString(codigoUsuario));

            using var response = await httpClient
                .GetAsync(uri)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<CuentaMigradaModel>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Holiday lookup for a date range; idCobrador is optional and the token cancels both the
        /// request and the body read.
        /// </summary>
        public async Task<BaseResponse<FestivosEnRangoModel>> ObtenerFestivosEnRango(
            DateTime fechaInicio, DateTime fechaFin, string codigoUsuario,
            int? idCobrador,
            System.Threading.CancellationToken cancellationToken = default)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Dates are formatted as yyyy-MM-dd, so the time of day is dropped and only whole days
            // are sent; "&IdCobrador=n" is appended only when idCobrador has a value.
            var uri = new Uri(
                $"{EndPointFestivosEnRango}?FechaInicio={fechaInicio:yyyy-MM-dd}&FechaFin={fechaFin:yyyy-MM-dd}&CodigoUsuario={System.Uri.EscapeDataString(codigoUsuario)}"
                + (idCobrador.HasValue ? $"&IdCobrador={idCobrador.Value}" : ""));

            using var response = await httpClient
                .GetAsync(uri, cancellationToken)
                .ConfigureAwait(false);

            // A cancelled token surfaces as an OperationCanceledException from the awaits instead
            // of a BaseResponse.
            return JsonConvert.DeserializeObject<BaseResponse<FestivosEnRangoModel>>(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Posts the user code and country as a small model and returns only the base response.
        /// </summary>
        public async Task<BaseResponse> ActualizarPaisCuenta(
            string codigoUsuario, string pais)
        {
            var body = new ActualizarPaisCuentaModel
            {
                CodigoUsuario = codigoUsuario,
                Pais = pais
            };

            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointActualizarPaisCuenta, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Same as ActualizarPaisCuenta but keyed by the cobrador id instead of the user code.
        /// </summary>
        public async Task<BaseResponse> ActualizarPaisCobrador(
            int idCobrador, string pais)
        {
            var body = new ActualizarPaisCobradorModel
            {
                IdCobrador = idCobrador,
                Pais = pais
            };

            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointActualizarPaisCobrador, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

    }
}
