/*
 * Wraps the company endpoints of the backend at App.BaseUrl: reading and creating or updating the
 * company record, uploading and removing its logo, and reading and saving a plantilla de pagaré
 * text. Each method builds one request from an endpoint URL, sends it through the single static
 * HttpClient shared by every instance, and parses the response body with Newtonsoft.Json into a
 * BaseResponse. Logo calls send multipart forms, writes send JSON, and reads use GET with the user
 * code escaped into the query. The GET methods reset the shared client's default Accept header
 * before sending. The status code is never checked, so whatever body the server returns is
 * deserialized the same way.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace JALRONO.Services
{
    public class EmpresaService
    {
        /// <summary>
        /// Endpoint properties are evaluated once when the instance is constructed, so a later
        /// change to App.BaseUrl only affects instances created afterwards.
        /// </summary>
        protected string EndPointObtenerMiEmpresa { get; } = App.BaseUrl + "obtenerEmpresa";
        protected string EndPointSubirLogoEmpresa { get; } = App.BaseUrl + "subirLogoEmpresa";

        /// <summary>
        /// Sends two text fields plus one file part named "imagen"; null user codes are sent as
        /// empty fields rather than omitted, and the whole file is read into memory first.
        /// </summary>
        public async Task<BaseResponse<SubirLogoEmpresaResponse>> SubirLogoEmpresaAsync(
            string codigoUsuarioCreador,
            string usuarioLogueado,
            string rutaArchivoLocal)
        {
            // The form and its parts stay alive until the method returns, which is after the
            // response body has been read.
            using var form = new MultipartFormDataContent();

            // Campos de texto del form
            form.Add(new StringContent(codigoUsuarioCreador ?? string.Empty), "CodigoUsuarioCreador");
            form.Add(new StringContent(usuarioLogueado ?? string.Empty), "UsuarioLogueado");

            // Leer el archivo y agregarlo como campo file con el nombre "imagen"
            var fileBytes = await System.IO
                .File.ReadAllBytesAsync(rutaArchivoLocal)
                .ConfigureAwait(false);

            using var fileContent = new ByteArrayContent(fileBytes);

            // Mime type según extensión
            var ext = System.IO.Path.GetExtension(rutaArchivoLocal).ToLowerInvariant();
            // The extension is lowercased first, so "Logo.PNG" gives ".png" and image/png; ".gif"
            // falls to application/octet-stream, and a path with no extension yields an empty ext,
            // octet-stream and the file name "logo_empresa".
            var mime = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "application/octet-stream",
            };

            fileContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue(mime);

            // Nombre del campo en el form debe ser "imagen"
            // FileName: usamos solo el nombre con extensión correcta
            form.Add(fileContent, "imagen", $"logo_empresa{ext}");

            // new Uri requires App.BaseUrl to form an absolute URI, otherwise it throws before any
            // request is sent.
            using var response = await httpClient
                .PostAsync(new Uri(EndPointSubirLogoEmpresa), form)
                .ConfigureAwait(false);

            // The ! only silences the nullable warning; a body of "null" still produces a null
            // result.
            return JsonConvert.DeserializeObject<BaseResponse<SubirLogoEmpresaResponse>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false))!;
        }

        protected string EndPointEliminarLogoEmpresa { get; } = App.BaseUrl + "eliminarLogoEmpresa";

        /// <summary>
        /// Only the creator code is sent, as a single multipart text field; null becomes an empty
        /// field.
        /// </summary>
        public async Task<BaseResponse<EliminarLogoEmpresaResponse>> EliminarLogoEmpresaAsync(
            string codigoUsuarioCreador)
        {
            using var form = new MultipartFormDataContent();

            form.Add(
                new StringContent(codigoUsuarioCreador ?? string.Empty),
                "CodigoUsuarioCreador");

            using var response = await httpClient
                .PostAsync(new Uri(EndPointEliminarLogoEmpresa), form)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<EliminarLogoEmpresaResponse>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false))!;
        }

        protected string EndPointActualizarPlantillaPagare
        { get; } = App.BaseUrl + "actualizarPlantillaPagare";

        public async Task<BaseResponse> ActualizarPlantillaPagare(
            string codigoUsuarioCreador,
            string plantillaPagare)
        {
            // Newtonsoft keeps the anonymous object's property names as written, so the JSON keys
            // are codigoUsuarioCreador and plantillaPagarePersonalizado.
            var body = new
            {
                codigoUsuarioCreador,
                plantillaPagarePersonalizado = plantillaPagare
            };

            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient
                .PostAsync(EndPointActualizarPlantillaPagare, content)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }


        protected string EndPointObtenerPlantillaPagare
        { get; } = App.BaseUrl + "obtenerPlantillaPagare";

        public async Task<BaseResponse<ObtenerPlantillaPagareResponse>> ObtenerPlantillaPagare(
            string codigoUsuarioCreador)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // EscapeDataString percent-encodes the code, so "a b&c" is sent as "a%20b%26c" and
            // cannot split the query; null is sent as an empty value.
            var uri = new Uri(EndPointObtenerPlantillaPagare
                + "?CodigoUsuarioCreador="
                + Uri.EscapeDataString(codigoUsuarioCreador ?? string.Empty));

            using var response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<
                BaseResponse<ObtenerPlantillaPagareResponse>>(
                    await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }




        /// <summary>
        /// One client for the whole class, created once and shared by all instances and calls,
        /// including the Accept header changes made by the GET methods.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Only CodigoUsuarioCreador is read from miEmpresa; the other fields of the argument play
        /// no part in the request.
        /// </summary>
        public async Task<BaseResponse<EmpresaModel>> ObtenerMiEmpresa(EmpresaModel miEmpresa)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var uri = new Uri(
                EndPointObtenerMiEmpresa
                + "?CodigoUsuarioCreador="
                + Uri.EscapeDataString(miEmpresa.CodigoUsuarioCreador ?? string.Empty));


            using var response = await httpClient
                .GetAsync(uri)
                .ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<EmpresaModel>>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }


        public async Task<BaseResponse> CrearActualizarEmpresa(EmpresaModel miEmpresa)
        {
            // IdEmpresa of zero or below selects crearEmpresa, anything positive selects
            // actualizarEmpresa: 0 creates, 7 updates. The whole model is serialized in both
            // cases.
            string endpointBase = miEmpresa.IdEmpresa <= 0 ? App.BaseUrl + "crearEmpresa" : App.BaseUrl + "actualizarEmpresa";
            var json           = JsonConvert.SerializeObject(miEmpresa);
            using var content  = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(endpointBase, content).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<BaseResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

    }
}
