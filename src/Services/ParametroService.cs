/*
 * Fetches a message by id as a bare MensajeModel, and falls back to an empty MensajeModel instead
 * of parsing when the request fails or the body is blank.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using JALRONO.Models;

namespace JALRONO.Services
{
	public class ParametroService
	{
        //HttpClient es thread-safe y debe reutilizarse, no crear uno nuevo por cada llamada
        private static readonly HttpClient httpClient = new HttpClient();

        #region Declaración de variables

        /// <summary>
        /// Static field set once when the class is initialized, so the endpoint follows App.BaseUrl
        /// as it stood at that moment.
        /// </summary>
        static string miAmbiente = App.BaseUrl;
        protected string BaseUrlObtenerMensajePorId { get; set; } = miAmbiente + @"obtenerMensaje.php";

        #endregion

        #region Obtener datos

        public async Task<MensajeModel> ObtenerMensajePorId(string IdMensaje)
        {
            MensajeModel result = new MensajeModel();
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri url = new Uri(BaseUrlObtenerMensajePorId + "?IdMensaje=" + IdMensaje);
            HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);
            // A non-success status, or a body that is empty or whitespace, leaves result as the
            // fresh MensajeModel created above, so callers must tell an empty message apart by its
            // fields.
            if (response.IsSuccessStatusCode == true)
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    result = JsonConvert.DeserializeObject<MensajeModel>(json);
                }
            }
            return result;
        }

        #endregion
    }
}
