/*
 * Calls the backend's user account endpoints: create, login lookup, lookup by email, update,
 * profile, email change, password recovery, referral and account deletion actions. Each method
 * appends a fixed action name to App.BaseUrl and sends either a model as a JSON POST body or
 * escaped query parameters. It reads the body as text and deserializes it with Newtonsoft into
 * BaseResponse or BaseResponse of T, whatever the HTTP status. One static HttpClient serves every
 * instance, and the GET methods that reset its Accept header change it for all later requests.
 * Only ValidarCodigoReferido catches exceptions; the others let network and JSON errors reach the
 * caller.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Text;

namespace JALRONO.Services
{
    public class UsuarioService
    {
        /// <summary>
        /// Each endpoint URL is built once per instance from App.BaseUrl, and the protected setters
        /// let a subclass point it elsewhere.
        /// </summary>
        protected string EndPointCrearUsuario { get; set; } = $"{App.BaseUrl}crearUsuario";

        protected string EndPointObtenerUsuario { get; set; } = $"{App.BaseUrl}obtenerUsuario";
        protected string EndPointObtenerUsuarioPorEmail { get; set; } = $"{App.BaseUrl}obtenerUsuarioPorEmail";

        protected string EndPointActualizarUsuario { get; set; } = $"{App.BaseUrl}actualizarUsuario";

        protected string EndPointEliminarCuenta { get; set; } = $"{App.BaseUrl}eliminarCuenta";

        protected string EndPointActualizarPerfil { get; set; } = $"{App.BaseUrl}actualizarPerfil";

        protected string EndPointSolicitarCambioEmail { get; set; } = $"{App.BaseUrl}solicitarCambioEmail";

        protected string EndPointVerificarCambioEmail { get; set; } = $"{App.BaseUrl}verificarCambioEmail";

        protected string EndPointSolicitarRecuperacionPassword { get; set; } = $"{App.BaseUrl}solicitarRecuperacionPassword";

        protected string EndPointRestablecerPassword { get; set; } = $"{App.BaseUrl}restablecerPassword";

        protected string EndPointValidarCodigoReferido { get; set; } = $"{App.BaseUrl}validarCodigoReferido";
        protected string EndPointMisReferidos { get; set; } = $"{App.BaseUrl}misReferidos";
        protected string EndPointAceptarTerminosReferidos { get; set; } = $"{App.BaseUrl}aceptarTerminosReferidos";

        /// <summary>
        /// Shared by all instances and methods, so an Accept header change made in one call carries
        /// over into the others.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        

        /// <summary>
        /// A non-JSON reply such as an HTML error page makes DeserializeObject throw instead of
        /// returning a BaseResponse.
        /// </summary>
        public async Task<BaseResponse> CrearUsuario(UsuarioModel usuario)
        {
            var cuerpoJson = JsonConvert.SerializeObject(usuario);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointCrearUsuario), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        public async Task<BaseResponse<UsuarioModel>> ObtenerUsuario(UsuarioModel usuario)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // The user name and password travel as escaped query parameters; nulls become empty
            // strings, so the request is still sent.
            var url = new Uri(EndPointObtenerUsuario +
               $"?Usuario={Uri.EscapeDataString(usuario.NombreUsuario ?? string.Empty)}" +
               $"&Password={Uri.EscapeDataString(usuario.Password ?? string.Empty)}");

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Newtonsoft gives null for an empty body, and the ! passes that null to the
                // caller despite the non-nullable return type.
                return JsonConvert.DeserializeObject<BaseResponse<UsuarioModel>?>(respuesta)!;
            }
        }

        /// <summary>
        /// Posts the whole UsuarioModel to actualizarUsuario, whereas ActualizarPerfil sends its
        /// own model type.
        /// </summary>
        public async Task<BaseResponse> ActualizarUsuario(UsuarioModel usuario)
        {
            var cuerpoJson = JsonConvert.SerializeObject(usuario);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointActualizarUsuario), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        public async Task<BaseResponse<UsuarioWrapperResponse>> ObtenerUsuarioPorEmail(string email)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // email has no null fallback here, so a null email throws from Uri.EscapeDataString
            // before any request is made.
            var url = new Uri(EndPointObtenerUsuarioPorEmail +
               $"?Email={Uri.EscapeDataString(email)}");

            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The user arrives wrapped in UsuarioWrapperResponse rather than directly as Data.
                return JsonConvert.DeserializeObject<BaseResponse<UsuarioWrapperResponse>?>(respuesta)!;
            }
        }

        /// <summary>
        /// Only the properties of ActualizarPerfilModel reach actualizarPerfil.
        /// </summary>
        public async Task<BaseResponse> ActualizarPerfil(ActualizarPerfilModel perfil)
        {
            var cuerpoJson = JsonConvert.SerializeObject(perfil);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointActualizarPerfil), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        public async Task<ValidarCodigoReferidoResponse> ValidarCodigoReferido(string codigo)
        {
            try
            {
                var url = new Uri(EndPointValidarCodigoReferido + $"?codigo={Uri.EscapeDataString(codigo ?? string.Empty)}");
                // This method does not set the Accept header, so it sends whatever a previous GET
                // left on the shared client.
                using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
                {
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var baseResponse = JsonConvert.DeserializeObject<BaseResponse<ValidarCodigoReferidoResponse>>(content);
                    // Any failure to produce Data, whether a null response, missing Data, a
                    // network error or bad JSON caught below, becomes Valido false. The caller
                    // therefore cannot tell an invalid code from an unreachable server.
                    return baseResponse?.Data ?? new ValidarCodigoReferidoResponse { Valido = false };
                }
            }
            catch
            {
                return new ValidarCodigoReferidoResponse { Valido = false };
            }
        }

        public async Task<BaseResponse<MisReferidosModel>?> ObtenerMisReferidos(string idUsuario, string codigoUsuario)
        {
            // Both ids are escaped, with null mapped to empty. The result may be null on an empty
            // body, and exceptions propagate.
            var url = new Uri($"{EndPointMisReferidos}?IdUsuario={Uri.EscapeDataString(idUsuario ?? string.Empty)}&CodigoUsuario={Uri.EscapeDataString(codigoUsuario ?? string.Empty)}");
            using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse<MisReferidosModel>>(content);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the body is empty, matching the nullable return
        /// type.
        /// </summary>
        public async Task<BaseResponse?> AceptarTerminosReferidos(AceptarTerminosReferidosModel aceptacion)
        {
            var payload = JsonConvert.SerializeObject(aceptacion);
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            using (var response = await httpClient.PostAsync(new Uri(EndPointAceptarTerminosReferidos), content).ConfigureAwait(false))
            {
                var respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta);
            }
        }

        /// <summary>
        /// Posts the request model; the reply carries only BaseResponse status, with no data
        /// payload.
        /// </summary>
        public async Task<BaseResponse> SolicitarCambioEmail(SolicitarCambioEmailModel solicitud)
        {
            var cuerpoJson = JsonConvert.SerializeObject(solicitud);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointSolicitarCambioEmail), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        /// <summary>
        /// Nothing in this class makes SolicitarCambioEmail run before this call; each method is an
        /// independent POST.
        /// </summary>
        public async Task<BaseResponse> VerificarCambioEmail(VerificarCambioEmailModel verificacion)
        {
            var cuerpoJson = JsonConvert.SerializeObject(verificacion);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointVerificarCambioEmail), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        /// <summary>
        /// Posts the recovery request model; this service keeps no state between this call and
        /// RestablecerPassword.
        /// </summary>
        public async Task<BaseResponse> SolicitarRecuperacionPassword(SolicitarRecuperacionPasswordModel solicitud)
        {
            var cuerpoJson = JsonConvert.SerializeObject(solicitud);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointSolicitarRecuperacionPassword), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        /// <summary>
        /// Because the class stores nothing from the earlier request, anything tying this reset to
        /// it must be carried inside RestablecerPasswordModel.
        /// </summary>
        public async Task<BaseResponse> RestablecerPassword(RestablecerPasswordModel restablecimiento)
        {
            var cuerpoJson = JsonConvert.SerializeObject(restablecimiento);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointRestablecerPassword), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

        /// <summary>
        /// Sends the full UsuarioModel to eliminarCuenta and returns only the server's
        /// BaseResponse; no local state is cleared here.
        /// </summary>
        public async Task<BaseResponse> EliminarCuenta(UsuarioModel usuario)
        {
            var cuerpoJson = JsonConvert.SerializeObject(usuario);
            using var json = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using (var response = await httpClient.PostAsync(new Uri(EndPointEliminarCuenta), json).ConfigureAwait(false))
            {
                string respuesta = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<BaseResponse>(respuesta)!;
            }
        }

    }
}
