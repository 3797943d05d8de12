/*
 * Talks to the cash-movement endpoints of the remote API. Two methods post a serialized
 * MovimientoCajaModel to create or delete a movement, and three build a GET query string to list
 * movements by creator code, or by collector id within a date range. All of them share one static
 * HttpClient, read the reply body as text and parse it with Newtonsoft.Json into BaseResponse,
 * generic over a list for the queries. Continuations run with ConfigureAwait(false), so a caller
 * must get back to the UI thread itself before touching controls.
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
	public class MovimientoCajaService
	{
        /// <summary>
        /// One client serves every instance and call of this class; the GET methods change its
        /// default Accept header, and that change also applies to the posts that follow.
        /// </summary>
        private static readonly HttpClient httpClient = new();

        #region Declaración de variables

        /// <summary>
        /// Each endpoint is App.BaseUrl followed directly by the action name, so BaseUrl needs its
        /// trailing separator for these URLs to be well formed.
        /// </summary>
        protected string EndPointCrearMovimientoCaja { get; set; } = App.BaseUrl + "crearMovimientoCaja";

        protected string EndPointObtenerMovimientosCajaPorCodigoUsuarioCreador { get; set; } = App.BaseUrl + "obtenerMovimientosCajaPorCodigoUsuarioCreador";

        protected string EndPointEliminarMovimientoCaja { get; set; } = App.BaseUrl + "eliminarMovimientoCaja";

        protected string EndPointObtenerMovimientosCajaPorCodigoUsuarioCreadorYFecha { get; set; } = App.BaseUrl + "obtenerMovimientosCajaPorCodigoUsuarioCreadorYFecha";

        protected string EndPointObtenerMovimientosCajaPorIdCobradorYFecha { get; set; } = App.BaseUrl + "obtenerMovimientosCajaPorIdCobradorYFecha";

        #endregion

        #region Códigos para insertar, eliminar y actualizar datos

        public async Task<BaseResponse> CrearMovimientoCaja(MovimientoCajaModel miMovimientoCaja)
        {
            var enviar = JsonConvert.SerializeObject(miMovimientoCaja);
            // The model goes out as a UTF-8 JSON body; both the content and the response are
            // disposed when the method ends.
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await httpClient.PostAsync(EndPointCrearMovimientoCaja, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
        }

        /// <summary>
        /// Deletion posts the full serialized movement model, not just an identifier, to the delete
        /// endpoint.
        /// </summary>
        public async Task<BaseResponse> EliminarMovimientoCaja(MovimientoCajaModel movimientoCaja)
        {
            var enviar = JsonConvert.SerializeObject(movimientoCaja);
            using var json = new StringContent(enviar, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarMovimientoCaja, json).ConfigureAwait(false);
            string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
        }

        #endregion

        #region Obtener datos

        public async Task<BaseResponse<List<MovimientoCajaModel>>> ObtenerMovimientosCajaPorCodigoUsuarioCreador(string CodigoUsuarioCreador)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The creator code is appended to the query string as given, with no escaping here.
            Uri url = new Uri(EndPointObtenerMovimientosCajaPorCodigoUsuarioCreador + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<MovimientoCajaModel>>>(json);
        }

        public async Task<BaseResponse<List<MovimientoCajaModel>>> ObtenerMovimientosCajaPorCodigoUsuarioCreadorYFecha(string CodigoUsuarioCreador, string FechaInicial, string FechaFinal)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Builds ?CodigoUsuarioCreador=…&FechaInicial=…&FechaFinal=… from the three strings
            // unchanged, so their format must match what the endpoint parses.
            Uri url = new Uri($"{EndPointObtenerMovimientosCajaPorCodigoUsuarioCreadorYFecha}?CodigoUsuarioCreador={CodigoUsuarioCreador}&FechaInicial={FechaInicial}&FechaFinal={FechaFinal}");
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<MovimientoCajaModel>>>(json);
        }

        public async Task<BaseResponse<List<MovimientoCajaModel>>> ObtenerMovimientosCajaPorIdCobradorYFecha(int _idCobrador, string FechaInicial, string FechaFinal)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The int collector id is formatted into the query, e.g. 7 gives IdCobrador=7, while
            // both dates pass through as the strings received.
            Uri url = new Uri($"{EndPointObtenerMovimientosCajaPorIdCobradorYFecha}?IdCobrador={_idCobrador}&FechaInicial={FechaInicial}&FechaFinal={FechaFinal}");
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // As in the other methods, the reply is parsed regardless of the status code.
            return JsonConvert.DeserializeObject<BaseResponse<List<MovimientoCajaModel>>>(json);
        }

        #endregion
    }
}
