/*
 * Fetches one message by id from the remote API over a shared HttpClient and parses the JSON body
 * into a BaseResponse wrapping a MensajeModel.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services
{
	public class MensajeService
	{
        //HttpClient es thread-safe y debe reutilizarse, no crear uno nuevo por cada llamada
        private static readonly HttpClient httpClient = new HttpClient();

        #region Declaración de variables

        protected string EndPointObtenerMensajePorId { get; set; } = App.BaseUrl + "obtenerMensaje";

        #endregion

        #region Obtener datos

        public async Task<BaseResponse<MensajeModel>> ObtenerMensajesPorId(string idMensaje)
        {
            // The Accept header lives on the static client that every call of this class shares,
            // so it is cleared before being re-added to leave a single application/json entry.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri url = new Uri(EndPointObtenerMensajePorId + "?IdMensaje=" + idMensaje);
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is parsed whatever the HTTP status code, so a failure reaches the caller
            // only through the parsed response or an exception.
            return JsonConvert.DeserializeObject<BaseResponse<MensajeModel>>(json);
        }

        #endregion
    }
}
