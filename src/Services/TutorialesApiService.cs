/*
 * Implements ITutorialesService by fetching the tutorial list with a GET on a static shared
 * HttpClient and turning the JSON reply into a read-only list.
 */
using Newtonsoft.Json;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;

namespace JALRONO.Services
{
    public class TutorialesApiService : ITutorialesService
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private readonly string endpointObtenerTutoriales = $"{App.BaseUrl}obtenerTutoriales";

        public async Task<IReadOnlyList<TutorialModel>> ObtenerTutorialesAsync()
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            var url = new Uri(endpointObtenerTutoriales);

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                var respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var objRespuesta = JsonConvert.DeserializeObject<BaseResponse<List<TutorialModel>>?>(respuesta);
                // A null response, Success not true, or null Data all yield an empty array, so the
                // result is never null; HTTP status is not checked, but unparseable JSON still
                // throws.
                return objRespuesta?.Success == true && objRespuesta.Data != null
                    ? objRespuesta.Data
                    : Array.Empty<TutorialModel>();
            }
        }
    }
}
