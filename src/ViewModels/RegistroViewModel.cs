/*
 * Backs a sign-up screen where bound fields collect a username, password, email and an optional
 * referral code, and a command checks them, builds a user model and submits it through the user
 * service. Each edit to the referral code cancels any pending check and starts a new one that
 * waits 500 ms before asking the service, so only the last value typed updates the message, color
 * and validity flags. Registration runs the field checks in a fixed order and stops with an alert
 * at the first that fails. A valid form shows a loading dialog, sends the model, reports the
 * result and, on success, clears the fields and pops the current page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using Syncfusion.Maui.Popup;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Resources.Languages;
using System.Text.RegularExpressions;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;

using CommunityToolkit.Mvvm.Input;

namespace JALRONO.ViewModels
{
    public partial class RegistroViewModel : BaseViewModel
    {
        [ObservableProperty] private string usuario;
        [ObservableProperty] private string password;
        [ObservableProperty] private string passwordConfirmacion;
        [ObservableProperty] private string email;
        [ObservableProperty] private string emailConfirmacion;
        [ObservableProperty] private string codigoReferido;
        [ObservableProperty] private string mensajeCodigoReferido;
        /// <summary>
        /// Set only from the service's answer in the debounced check, and reset to false when the
        /// code is blank.
        /// </summary>
        [ObservableProperty] private bool codigoReferidoValido;
        [ObservableProperty] private bool mostrarMensajeCodigoReferido;
        [ObservableProperty] private Color colorMensajeCodigoReferido = Colors.Gray;
        /// <summary>
        /// Token source of the most recent pending referral check; it is cancelled on every change
        /// of the code and replaced on each non-blank change.
        /// </summary>
        private CancellationTokenSource _validacionCodigoCts;


        private UsuarioService _usuarioService;
        private DateTime FechaServidor = new DateTime();

        public RegistroViewModel()
        {
            _usuarioService = new UsuarioService();
        }

        /// <summary>
        /// If the token is cancelled during the delay, Task.Delay throws TaskCanceledException,
        /// which is swallowed. Typing "AB" then "ABC" within 500 ms therefore queries only "ABC".
        /// </summary>
        private async Task ValidarCodigoReferidoConDebounceAsync(string codigo, CancellationToken token)
        {
            try
            {
                await Task.Delay(500, token); // debounce 500 ms

                var response = await _usuarioService.ValidarCodigoReferido(codigo);
                // The service call is not given the token, so a reply that arrives after a newer
                // edit is dropped here instead of overwriting the newer state.
                if (token.IsCancellationRequested) return;

                CodigoReferidoValido = response.Valido;
                MensajeCodigoReferido = response.Valido ? "Código válido" : "Código no válido";
                ColorMensajeCodigoReferido = response.Valido ? Colors.Green : Colors.Firebrick;
                MostrarMensajeCodigoReferido = true;
            }
            catch (TaskCanceledException)
            {
                // ignorar, se canceló por nuevo cambio
            }
        }

        /// <summary>
        /// The toolkit generates a CrearUsuarioCommand property from this method for the view to
        /// bind.
        /// </summary>
        [RelayCommand]
        private async Task CrearUsuario()
        {
            try
            {
                // When validation fails the method returns early, and the finally block still
                // calls HideLoading even though no loading dialog was shown.
                var campoValido = await ValidarCampos();

                if (!campoValido)
                    return;

                DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

                UsuarioModel newModelUser;
                var utilidades = new Utilidades();

                // Trims the ends and collapses inner runs of whitespace into one space, so "  ana
                // maria " becomes "ana maria".
                var nombreUsuario = Regex.Replace(Usuario.Trim(), @"\s+", " ");
                

                var passwordPlano = Password.Trim();
                // The SHA-256 hash and the plain value both come from the trimmed password.
                // CodigoUsuario reuses the trimmed email, and FechaCorte is read from the
                // "PreFechaServidor" preference with today as the default.
                newModelUser = new UsuarioModel
                {
                    NombreUsuario = nombreUsuario,
                    Email = Email.Trim(),
                    Password = utilidades.GetSha256(passwordPlano),
                    PasswordPlano = passwordPlano,
                    TieneAcceso = "Y",
                    Device = string.Empty,
                    FechaRegistro = DateTime.Today,
                    CodigoUsuario = Email.Trim(),
                    FechaCorte = Convert.ToDateTime(Preferences.Get("PreFechaServidor", DateTime.Today)),
                    TipoLicencia = "gratis"
                };

                // A blank referral code is sent as null; otherwise the trimmed code is sent.
                newModelUser.CodigoReferido = string.IsNullOrWhiteSpace(CodigoReferido) ? null : CodigoReferido.Trim();

                var response = await _usuarioService.CrearUsuario(newModelUser);

                // On failure the service message is shown as a warning and the fields are kept, so
                // the user can correct them and retry.
                if (!response.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, response.Message ?? response.Message ?? "",
                        RxAlertType.Warning);
                    return;
                }

                // The success alert combines the service message, the username, the trimmed
                // password, the license notes and the support lines read from preferences, which
                // appear empty when those preferences are unset.
                await RxAlertHelper.ShowAlertAsync(AppResources.Registro_exitoso,
                            $"{response.Message}\n\n" +
                            $"{AppResources.Usuario_} {newModelUser.NombreUsuario}\n\n" +
                            $"{AppResources.Contraseña}: {Password.Trim()} \n\n" +
                            $"{AppResources.Esta_licencia_es_gratuita__permite_registrar_solamente_una_ruta_y_cierta_cantidad_de_clientes}\n\n" +
                            $"{AppResources.si_tienes_algún_inconveniente_no_dudes_en_escribirnos_a_las_siguientes_lineas_de_atención__WhatsApp_de_licencias} " +
                            $"{Preferences.Get("PreLineaLicencias", "")}, " +
                            $"{AppResources.WhatsApp_de_soporte_técnico} " +
                            $"{Preferences.Get("PreLineaSoporte", "")} " +
                            $"{AppResources.o_al_correo_soporteappser_gmail_com}", RxAlertType.Success);

                LimpiarCampos();
                // The page of the first window is popped only if a window and page exist;
                // otherwise nothing is navigated.
                var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (page != null)
                    await page.Navigation.PopAsync();

                newModelUser = null;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                DialogService.HideLoading();
            }
        }

        /// <summary>
        /// Each check shows its own alert and returns false at the first failure, so only one
        /// problem is reported at a time. Null checks come before Length, IsMatch and Equals, so
        /// none of those runs on a null value.
        /// </summary>
        private async Task<bool> ValidarCampos()
        {
            if (string.IsNullOrEmpty(Usuario))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.Debes_ingresar_el_usuario, RxAlertType.Warning);
                return false;
            }
            if (Usuario.Length < 5)
            {
                await RxAlertHelper.ShowAlertAsync("¡Ups!", AppResources.El_usuario_debe_tener_mínimo_5_caracteres, RxAlertType.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(Password))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.Debes_ingresar_una_contraseña, RxAlertType.Warning);
                return false;
            }

            // Passes when the value contains a lowercase letter, an uppercase letter, a digit and
            // one of @#$%&*!?.-, and begins with at least eight characters from those sets. For
            // example, "Abcdef1!" passes and "abcdef1!" fails for lacking an uppercase letter.
            var regex = new Regex(@"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@#$%&*!?.-])[A-Za-z\d@#$%&*!?.-]{8,}");

            if (!regex.IsMatch(Password))
            {
                await RxAlertHelper.ShowAlertAsync("¡Ups!", $"{AppResources.Nos_importa_mucho_la_seguridad_de_tu_información__por_eso_la_contraseña_que_vas_a_crear_debe_cumplir_con_las_siguientes_características_}\n\n" +
                    AppResources.Por_lo_menos_una_letra_mayúscula + "\n\n" +
                    AppResources.Contener_números_y_letras + "\n\n" +
                    AppResources.Por_lo_menos_8_caracteres + "\n\n" +
                    AppResources.Contener_alguno_de_los_siguientes_caracteres_especiales + " @#$%&*!?-." + "\n\n" +
                    AppResources.Si_deseas_puedes_contactarnos_al_whatsapp_de_soporte_técnico + " " + Preferences.Get("PreLineaSoporte", "") + " " +
                    AppResources.para_resolver_tu_inconveniente_, RxAlertType.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(PasswordConfirmacion))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.DebesConfirmarLaContraseña, RxAlertType.Warning);
                return false;
            }


            // String.Equals is ordinal and case-sensitive, and neither value is trimmed, so a
            // trailing space makes the two differ.
            if (!Password.Equals(PasswordConfirmacion))
            {
                await RxAlertHelper.ShowAlertAsync("¡Ups!", AppResources.LasContraseñasDebenSerIguales, RxAlertType.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(Email))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.DebesIngresarTuCorreoElectrónico, RxAlertType.Warning);
                return false;
            }
            var regexEmail = new Regex(@"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$");

            if (!regexEmail.IsMatch(Email))
            {
                await RxAlertHelper.ShowAlertAsync("¡Ups!", AppResources.Verifica_que_el_correo_electrónico_sea_un_correo_válido_y_que_no_tenga_espacios_al_inicio_o_al_final, RxAlertType.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(EmailConfirmacion))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.Debes_confirmar_el_correo_electrónico, RxAlertType.Warning);
                return false;
            }

            if (!Email.Equals(EmailConfirmacion))
            {
                await RxAlertHelper.ShowAlertAsync("¡Ups!", AppResources.Los_correos_electrónicos_deben_ser_iguales, RxAlertType.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Setting CodigoReferido to empty fires OnCodigoReferidoChanged, which cancels any pending
        /// check and hides the referral message.
        /// </summary>
        private void LimpiarCampos()
        {
            Usuario = string.Empty;
            Password = string.Empty;
            PasswordConfirmacion = string.Empty;
            Email = string.Empty;
            CodigoReferido = string.Empty;
        }

        /// <summary>
        /// Generated hook that runs after CodigoReferido changes. It cancels the previous check
        /// first, so a blank value also stops a validation already in flight.
        /// </summary>
        partial void OnCodigoReferidoChanged(string value)
        {
            // Cancelar debounce anterior si hay
            _validacionCodigoCts?.Cancel();

            // A blank code clears the message and flags right away, without calling the service.
            if (string.IsNullOrWhiteSpace(value))
            {
                MensajeCodigoReferido = string.Empty;
                CodigoReferidoValido = false;
                MostrarMensajeCodigoReferido = false;
                return;
            }

            _validacionCodigoCts = new CancellationTokenSource();
            // The task is not awaited, so the property setter returns immediately while the
            // debounce runs in the background.
            _ = ValidarCodigoReferidoConDebounceAsync(value.Trim(), _validacionCodigoCts.Token);
        }
    }
}
