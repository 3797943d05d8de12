/*
 * Turns a caught exception into a localized error alert. It reads the stored role from Preferences
 * to choose which saved user name applies, and collects type, message, UTC time, role and user
 * into a detail dictionary. It then maps the exception type to a message and shows it through
 * RxAlertHelper under the title Error.
 */
using System.Net;
using System.Net.Http;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Resources.Languages;

namespace JALRONO.Helpers
{
    public static class ManejoErrores
    {
        /// <summary>
        /// Maneja y muestra un mensaje de error en función del tipo de excepción.
        /// </summary>
        /// <param name="ex">La excepción capturada.</param>
        /// <returns>Una tarea asincrónica.</returns>
        public static async Task MostrarMensajeErrorAsync(Exception ex)
        {
            // Capturar el perfil desde Preferences
            var perfil = Microsoft.Maui.Storage.Preferences.Get("PreCredencialRol", "Desconocido");
            string nombre;

            // Roles are matched as stored text in Spanish, English and Portuguese forms; any other
            // role, including the Desconocido default, reads PreNombreUsuario.
            if (perfil == "Administrador" || perfil == "Administrator")
                nombre = Microsoft.Maui.Storage.Preferences.Get("PreCodUsuarioLogueado", "SinNombre");
            else if (perfil == "Agente de Cobro" || perfil == "Collection Agent" || perfil == "Agente de Cobrança")
                nombre = Microsoft.Maui.Storage.Preferences.Get("PreUsuarioCobradorLogueado", "SinUsuario");
            else
                nombre = Microsoft.Maui.Storage.Preferences.Get("PreNombreUsuario", "Desconocido");


            // Crear un diccionario con detalles del error
            var errorDetails = new Dictionary<string, string>
    {
        { "TipoError", ex.GetType().ToString() },
        { "Mensaje", ex.Message },
        { "Fecha", DateTime.UtcNow.ToString("u") }, // UTC para consistencia
        { "Perfil", perfil }, // Perfil desde Preferences
        { "Usuario", nombre } // Usuario desde Preferences
    };

            // Determinar el mensaje de error
            string alertMessage;

            // Only the exception's own type is matched, not any inner exception; every unlisted
            // type gets the generic unexpected-error text.
            switch (ex)
            {
                case WebException _:
                    alertMessage = AppResources.No_se_pudo_establecer_la_conexión_al_servidor__Por_favor__verifica_tu_conexión_a_internet_;
                    break;

                case HttpRequestException _:
                    alertMessage = AppResources.Ocurrió_un_problema_al_intentar_comunicarse_con_el_servidor__Por_favor__intenta_nuevamente_más_tarde_;
                    break;

                case TaskCanceledException _:
                    alertMessage = AppResources.La_solicitud_ha_tardado_demasiado_en_responder__Intenta_nuevamente_más_tarde_;
                    break;

                case Newtonsoft.Json.JsonReaderException _:
                    alertMessage = AppResources.Ocurrió_un_error_al_procesar_la_respuesta_del_servidor__Intenta_más_tarde_;
                    break;
                case Microsoft.Maui.ApplicationModel.FeatureNotEnabledException _:
                    alertMessage = AppResources.isNotEnabledLocation;
                    break;
                case Microsoft.Maui.ApplicationModel.PermissionException _:
                    alertMessage = AppResources.Permisos_no_concedidos_para_ubicacion;
                    break;

                // This case uses fixed Spanish text rather than a resource string, so it stays the
                // same in every language.
                case System.Net.Mail.SmtpException _:
                    alertMessage = "Error de SMTP";
                    break;

                default:
                    alertMessage = AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_;
                    break;
            }

            // Mostrar el mensaje en un alert
            await RxAlertHelper.ShowAlertAsync("Error", alertMessage, RxAlertType.Error);
        }
    }
}
