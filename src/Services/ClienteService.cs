/*
 * Client-side HTTP layer for customer records. It covers create or update, balance and position
 * updates, several filtered list queries, a delete call, and image upload and removal. The JSON
 * methods serialize a ClienteModel or an anonymous object, POST it, and parse the reply with
 * Newtonsoft into a BaseResponse wrapper. The GET methods append their arguments to an endpoint
 * URL after resetting the Accept header of the one static HttpClient shared by all instances. Only
 * UploadImageAsync checks the status code and converts failures into exceptions; the other methods
 * parse whatever body comes back.
 */
using Microsoft.Maui.Controls;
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
    public class ClienteService
    {
        /// <summary>
        /// All URLs are composed from App.BaseUrl per instance. Several property names differ from
        /// the path they hold, and the request always goes to the path in the string.
        /// </summary>
        protected string EndPointCrearCliente { get; set; } = $"{App.BaseUrl}crearCliente";
        protected string EndPointActualizarCliente { get; set; } = $"{App.BaseUrl}actualizarCliente";
        protected string EndPointObtenerClientesPorCodigoUsuarioCreador { get; set; } = $"{App.BaseUrl}obtenerClientesPorCodigoUsuarioCreador";
        protected string EndPointObtenerClientesPorIdRuta { get; set; } = $"{App.BaseUrl}obtenerClientesPorIdRuta";
        protected string EndPointEliminarCliente { get; set; } = $"{App.BaseUrl}eliminarClientePrestamosYPagos";
        protected string EndPointObtenerClientesPorNumeroDocumento { get; set; } = $"{App.BaseUrl}obtenerClientesPorNumeroDocumento";
        protected string EndPointObtenerSaldoDelCliente { get; set; } = $"{App.BaseUrl}obtenerSaldoDelCliente";
        protected string EndPointActualizarSaldoEnCliente { get; set; } = $"{App.BaseUrl}actualizarSaldoEnCliente";
        protected string EndPointObtenerClientesConPagosHoy { get; set; } = $"{App.BaseUrl}obtenerClientesConPagosHoy";
        protected string EndPointObtenerClientesQuePaganHoy { get; set; } = $"{App.BaseUrl}obtenerClientesQuePaganHoy";
        protected string EndPointActualizarPosicionCliente { get; set; } = $"{App.BaseUrl}actualizarPosicionCliente";
        protected string EndPointObtenerClientesDesdePosicionNuevaAscendentePorRuta { get; set; } = $"{App.BaseUrl}obtenerClientesDesdePosicionNuevaAscendentePorRuta";
        protected string EndPointObtenerClientesDesdePosicionNuevaDescendentePorRuta { get; set; } = $"{App.BaseUrl}obtenerClientesDesdePosicionNuevaDescendentePorRuta";
        /// <summary>
        /// The path in this string also expects IdRuta, which the matching method appends next to
        /// the creator code.
        /// </summary>
        protected string EndPointObtenerClientesConCreditosVencidosPorCodigoUsuarioCreador { get; set; } = $"{App.BaseUrl}obtenerClientesMorososPorCodigoUsuarioCreadorYIdRuta";
        protected string EndPointUpload { get; set; } = $"{App.BaseUrl}subirImagenCliente";
        protected string EndPointEliminarImagen { get; set; } = $"{App.BaseUrl}eliminarImagenCliente";

        /// <summary>
        /// Static and shared by every instance. Its default Accept header is rewritten by the GET
        /// methods and stays set for later POSTs as well.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public async Task<BaseResponse<CrearClienteResponse>> CrearActualizarCliente(ClienteModel _cliente)
        {
            
            // IdCliente zero or below selects the create endpoint; anything positive selects
            // update. For example, a new model with IdCliente 0 is created, and one loaded with
            // IdCliente 15 is updated. Both replies are parsed into the same CrearClienteResponse
            // wrapper.
            string endpoint = (_cliente.IdCliente <= 0) ? EndPointCrearCliente : EndPointActualizarCliente;
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(_cliente);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(endpoint, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse<CrearClienteResponse>>(str);
                
            }
        }

        /// <summary>
        /// Posts the whole serialized client, not only the balance fields, and parses the reply
        /// into the non-generic wrapper.
        /// </summary>
        public async Task<BaseResponse> ActualizarSaldoEnCliente(ClienteModel cliente)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(cliente);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointActualizarSaldoEnCliente, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse>(str);

            }
        }

        /// <summary>
        /// Same full-model POST as the balance update, sent to the position endpoint.
        /// </summary>
        public async Task<BaseResponse> ActualizarPosicionCliente(ClienteModel cliente)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(cliente);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointActualizarPosicionCliente, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse>(str);
                
            }
        }

        /// <summary>
        /// The code is concatenated unescaped, so a value containing &amp; or # changes the query
        /// that is sent.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesPorCodigoUsuarioCreador(string CodigoUsuarioCreador)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            string url = EndPointObtenerClientesPorCodigoUsuarioCreador + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador;
            
            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The route id arrives as a string and is appended as is, so the caller decides its
        /// format.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesPorIdRuta(string IdRuta)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            string url = EndPointObtenerClientesPorIdRuta + "?IdRuta=" + IdRuta;

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Both values are interpolated unescaped. For example, document 123 with code U1 sends
        /// ?NumDocCliente=123&amp;CodigoUsuarioCreador=U1.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesPorNumeroDocumento(string _numDocCliente, string _codUsuarioLogueado)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri($"{EndPointObtenerClientesPorNumeroDocumento}?NumDocCliente={_numDocCliente}&CodigoUsuarioCreador={_codUsuarioLogueado}");

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Returns a single SaldoModel wrapper, looked up by the client id passed as text.
        /// </summary>
        public async Task<BaseResponse<SaldoModel>> ObtenerSaldoDelCliente(string idCliente)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri(EndPointObtenerSaldoDelCliente + "?IdCliente=" + idCliente);

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<SaldoModel>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Has the same request shape as ObtenerClientesQuePaganHoy; only the endpoint path
        /// differs.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesConPagosHoy(string CodigoUsuarioCreador)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri(EndPointObtenerClientesConPagosHoy + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador);

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Same request shape as ObtenerClientesConPagosHoy, sent to a different path.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesQuePaganHoy(string CodigoUsuarioCreador)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri(EndPointObtenerClientesQuePaganHoy + "?CodigoUsuarioCreador=" + CodigoUsuarioCreador);

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Sends the route and both positions. For example, moving a client from position 8 to 3
        /// sends PosicionNueva=3&amp;PosicionVieja=8. The descending variant below takes the same
        /// three values.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesDesdePosicionNuevaAscendentePorRuta(string idRuta, int posicionNueva, int posicionVieja)
        {
            
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri($"{EndPointObtenerClientesDesdePosicionNuevaAscendentePorRuta}?IdRuta={idRuta}&PosicionNueva={posicionNueva}&PosicionVieja={posicionVieja}");

            // Realiza la solicitud GET
            HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
         
        }

        /// <summary>
        /// Mirror of the ascending query, with identical parameters and a different endpoint path.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesDesdePosicionNuevaDescendentePorRuta(string idRuta, int posicionNueva, int posicionVieja)
        {
            
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri($"{EndPointObtenerClientesDesdePosicionNuevaDescendentePorRuta}?IdRuta={idRuta}&PosicionNueva={posicionNueva}&PosicionVieja={posicionVieja}");

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
           
        }

        /// <summary>
        /// Combines the creator code and an integer route id in one query. Despite the method name,
        /// the request goes to the path stored in the endpoint property.
        /// </summary>
        public async Task<BaseResponse<List<ClienteModel>>> ObtenerClientesConCreditosVencidosPorCodigoUsuarioCreador(string CodigoUsuarioCreador, int IdRuta)
        {
            // Configura las cabeceras predeterminadas de HttpClient
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Construye el URI directamente en la llamada
            Uri uri = new Uri($"{EndPointObtenerClientesConCreditosVencidosPorCodigoUsuarioCreador}?CodigoUsuarioCreador={CodigoUsuarioCreador}&IdRuta={IdRuta}");

            // Realiza la solicitud GET
            using HttpResponseMessage response = await httpClient.GetAsync(uri).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<BaseResponse<List<ClienteModel>>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Posts the full serialized client to the delete endpoint and parses an
        /// EliminarClienteResponse wrapper.
        /// </summary>
        public async Task<BaseResponse<EliminarClienteResponse>> EliminarClientePrestamosYPagos(ClienteModel cliente)
        {
            string json_Object = Newtonsoft.Json.JsonConvert.SerializeObject(cliente);
            using (var json = new StringContent(json_Object, System.Text.Encoding.UTF8, "application/json"))
            {
                using HttpResponseMessage response = await httpClient.PostAsync(EndPointEliminarCliente, json).ConfigureAwait(false);
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<BaseResponse<EliminarClienteResponse>>(str);
                
            }
        }

        /// <summary>
        /// Removes an image by file name. The name is taken from the path of urlImagen; for
        /// example, a URL whose path ends in /imagenes/15.jpg sends 15.jpg, and any query string is
        /// ignored. A relative or malformed URL makes new Uri throw before any request is sent.
        /// </summary>
        public async Task<BaseResponse<EliminarImagenResponse>> EliminarImagenAsync(int idCliente, string urlImagen)
        {
            var nombreArchivo = System.IO.Path.GetFileName(new Uri(urlImagen).LocalPath);

            // The lower-case property names are sent as the JSON keys idCliente and nombreArchivo.
            var body = new
            {
                idCliente = idCliente,
                nombreArchivo = nombreArchivo
            };
            var json = JsonConvert.SerializeObject(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await httpClient.PostAsync(EndPointEliminarImagen, content).ConfigureAwait(false);
            var respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            return JsonConvert.DeserializeObject<BaseResponse<EliminarImagenResponse>>(respuesta);
        }


        /// <summary>
        /// Validates the bytes, picks a content type from the leading bytes, and posts a multipart
        /// form with the image and the client id. Every exception raised inside, including the
        /// method's own, is rewrapped by the catch, so callers always receive a plain Exception
        /// with the cause as InnerException.
        /// </summary>
        public async Task<BaseResponse<UploadResponse>> UploadImageAsync(byte[] imageBytes, string idCliente)
        {
            try
            {
                // Null and empty arrays are rejected before any size or signature check can index
                // into them.
                if (imageBytes == null || imageBytes.Length == 0)
                {
                    throw new ArgumentException("El contenido de la imagen está vacío.");
                }

                // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. An array of exactly that length
                // passes; one byte more throws.
                const int MAX_FILE_SIZE = 5 * 1024 * 1024;
                if (imageBytes.Length > MAX_FILE_SIZE)
                {
                    throw new Exception("La imagen es demasiado grande.");
                }

                // Detectar extensión y contentType a partir de magic bytes
                string contentType = "image/jpeg";
                // These defaults apply whenever no signature below matches, so any unrecognized
                // format is labelled JPEG with .jpg.
                string extension = ".jpg";
                // Each length check precedes the indexing, so a 3-byte array skips this branch
                // instead of throwing, and falls through to the default.
                if (imageBytes.Length >= 4 &&
                    imageBytes[0] == 0x89 && imageBytes[1] == 0x50 && imageBytes[2] == 0x4E && imageBytes[3] == 0x47)
                {
                    contentType = "image/png";
                    extension = ".png";
                }
                else if (imageBytes.Length >= 2 && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8)
                {
                    contentType = "image/jpeg";
                    extension = ".jpg";
                }
                else if (imageBytes.Length >= 12 &&
                    System.Text.Encoding.ASCII.GetString(imageBytes, 0, 4) == "RIFF" &&
                    System.Text.Encoding.ASCII.GetString(imageBytes, 8, 4) == "WEBP")
                {
                    // Bytes 0 to 3 and 8 to 11 are compared as ASCII text; bytes 4 to 7 are not
                    // compared.
                    contentType = "image/webp";
                    extension = ".webp";
                }

                // The nested usings dispose the form and the image part only after the response
                // has been read.
                using (var content = new MultipartFormDataContent())
                {
                    using (var imageContent = new ByteArrayContent(imageBytes))
                    {
                        // The content type is always one of the three fixed strings chosen above,
                        // so Parse receives a known value.
                        imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

                        // El nombre del archivo debe coincidir con <idCliente> + extensión del MIME real
                        content.Add(imageContent, "imagen", idCliente + extension);

                        // A null idCliente is sent as an empty field, and the file name built
                        // above becomes just the extension, such as .png.
                        content.Add(new StringContent(idCliente ?? string.Empty), "idCliente");

                        using (var response = await httpClient.PostAsync(EndPointUpload, content).ConfigureAwait(false))
                        {
                            var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            // The status is checked before parsing, so a server error surfaces as
                            // an exception carrying the raw reply text.
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new Exception("Error al subir la imagen: " + responseString);
                            }

                            // A reply that deserializes to null is turned into an exception
                            // instead of being returned.
                            return JsonConvert.DeserializeObject<BaseResponse<UploadResponse>>(responseString)
                                   ?? throw new Exception("La respuesta del servidor no es válida.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The messages nest. For example, an oversized image ends up as "Ocurrió un error
                // al intentar subir la imagen: La imagen es demasiado grande."
                throw new Exception("Ocurrió un error al intentar subir la imagen: " + ex.Message, ex);
            }
        }


    }
}
