/*
 * Wraps the remote API calls for base records. The create, update and delete methods serialize a
 * BaseModel to JSON and POST it. The query methods build a GET URL with one query parameter and
 * deserialize the JSON reply with Newtonsoft into a BaseResponse wrapper. Endpoint URLs are
 * composed from App.BaseUrl when an instance is created. All instances share one static
 * HttpClient, and each GET method resets that client's default Accept header before sending. No
 * method inspects the HTTP status code, so an error body is parsed the same way as a successful
 * one.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Intrinsics.Arm;
using System.Text;
using System.Threading.Tasks;

namespace JALRONO.Services
{
    public class BaseService
    {
        
        /// <summary>
        /// Each URL is App.BaseUrl followed by a path segment, so App.BaseUrl must end with a
        /// separator for the result to be a valid address. These are protected settable properties,
        /// so a subclass can point any call elsewhere.
        /// </summary>
        protected string EndPointCrearBase { get; set; } = $"{App.BaseUrl}crearBase";
        protected string EndPointActualizarBase { get; set; } = $"{App.BaseUrl}actualizarBase";
        protected string EndPointObtenerBases { get; set; } = $"{App.BaseUrl}obtenerBases";
        protected string EndPointObtenerBasesPorCodigoUsuarioCreador { get; set; } = $"{App.BaseUrl}obtenerBasesPorCodigoUsuarioCreador";
        protected string EndPointObtenerBasesPorIdCobrador { get; set; } = $"{App.BaseUrl}obtenerBasesPorIdCobrador";
        protected string EndPointObtenerUltimaBasePorCodigoUsuarioCreador { get; set; } = $"{App.BaseUrl}obtenerUltimaBasePorCodigoUsuarioCreador";
        protected string EndPointObtenerUltimaBasePorIdCobrador { get; set; } = $"{App.BaseUrl}obtenerUltimaBasePorIdCobrador";
        protected string EndPointEliminarBase { get; set; } = $"{App.BaseUrl}eliminarBase";

        /// <summary>
        /// Static, so every instance reuses the same client and connections. Header changes made by
        /// one method stay in place for every later request from any instance.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Sends the model as a UTF-8 JSON body and returns the parsed reply. An empty reply body
        /// deserializes to null instead of throwing.
        /// </summary>
        public async Task<BaseResponse> CrearBase(BaseModel miBase)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(miBase);
            // The using block disposes the request content once the reply has been read and
            // parsed.
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointCrearBase, json).ConfigureAwait(false);
                // ConfigureAwait(false) resumes off the caller's context, so a caller touching UI
                // after awaiting must switch back itself.
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse>(str);

            }
        }

        /// <summary>
        /// Uses the same POST-and-parse flow as CrearBase, sent to the update endpoint.
        /// </summary>
        public async Task<BaseResponse> ActualizarBase(BaseModel miBase)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(miBase);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointActualizarBase, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse>(str);

            }
        }

        /// <summary>
        /// The code is concatenated into the query as is, so a value containing &amp; splits into
        /// extra parameters. For example, "A&amp;B" sends CodigoUsuarioCreador=A plus a separate B.
        /// </summary>
        public async Task<BaseResponse<BaseModel>> ObtenerUltimaBasePorCodigoUsuarioCreador(string codigoUsuarioCreador)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            // Clearing before adding keeps a single application/json Accept value. Without the
            // Clear, every call would append another copy to the shared client's headers.
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri(EndPointObtenerUltimaBasePorCodigoUsuarioCreador + "?CodigoUsuarioCreador=" + codigoUsuarioCreador);
        
            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<BaseModel>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The integer is interpolated directly. For example, 7 produces ?IdCobrador=7.
        /// </summary>
        public async Task<BaseResponse<BaseModel>> ObtenerUltimaBasePorIdCobrador(int _idCobrador)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Uri uri = new Uri($"{EndPointObtenerUltimaBasePorIdCobrador}?IdCobrador={_idCobrador}");

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<BaseModel>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Same header reset and unescaped concatenation as the single-record lookup, but the reply
        /// is parsed as a list wrapper.
        /// </summary>
        public async Task<BaseResponse<List<BaseModel>>> ObtenerBasesPorCodigoUsuarioCreador(string CodigoUsuarioCreador)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var uri = new Uri(EndPointObtenerBasesPorCodigoUsuarioCreador + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador);
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<BaseModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// List variant of ObtenerUltimaBasePorIdCobrador, with the id interpolated into the query.
        /// </summary>
        public async Task<BaseResponse<List<BaseModel>>> ObtenerBasesPorIdCobrador(int _idCobrador)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var uri = new Uri($"{EndPointObtenerBasesPorIdCobrador}?IdCobrador={_idCobrador}");
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse<List<BaseModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Unlike the other POST methods, this one returns the raw reply text without parsing it,
        /// so the caller must interpret the content.
        /// </summary>
        public async Task<string> EliminarBase(BaseModel miBase)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(miBase);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarBase, json).ConfigureAwait(false);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            }
        }

    }
}
