/*
 * Backs the profile screen. Basic user data is read from device Preferences when the view model is
 * built, and the editable fields are filled from the server only when the initial command runs.
 * Profile editing keeps a snapshot of the last saved values, used both to cancel and to decide
 * whether the user name changed. Changing the email takes two steps: a request, gated by a
 * password prompt checked against the stored SHA-256 hash, and then a code check. Account deletion
 * uses the same password check, clears local storage and replaces the window's page with the login
 * view.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using JALRONO.Views;

namespace JALRONO.ViewModels
{
    public partial class PerfilViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Name shown on screen; it changes only after a successful save in which the user name was
        /// actually changed.
        /// </summary>
        [ObservableProperty]
        private string nombreUsuario;

        public string RolUsuario { get; set; }

        /// <summary>
        /// Plain auto-property, so the assignments below raise no property-changed notification.
        /// </summary>
        public string TelefonoUsuario { get; set; }

        /// <summary>
        /// Used as the lookup key when the full profile is loaded, and replaced once a new address
        /// passes code verification.
        /// </summary>
        [ObservableProperty]
        private string emailUsuario;

        public string UserName { get; set; }

        public string EmpresaUsuario { get; set; }

        public string TipoLicencia { get; set; }
        public string FechaRegistro { get; set; }

        /// <summary>
        /// Both identifiers come from Preferences in CargarDatosUsuario and are sent with every
        /// update, email-change and verification request.
        /// </summary>
        private string _idUsuario;
        private string _codigoUsuario;

        // ── Edición de perfil ──────────────────────────────────────────
        [ObservableProperty]
        private string nombreUsuarioInput;

        [ObservableProperty]
        private string titularCuentaInput;

        [ObservableProperty]
        private string numeroContactoInput;

        /// <summary>
        /// This default is kept whenever the server returns no birth date, so the date picker
        /// always holds a value.
        /// </summary>
        [ObservableProperty]
        private DateTime fechaNacimientoInput = new DateTime(1990, 1, 1);

        [ObservableProperty]
        private string correoAlternativoInput;

        [ObservableProperty]
        private bool editandoPerfil;

        /// <summary>
        /// Snapshot of the last loaded or saved values: cancel restores the inputs from it, and the
        /// stored name decides whether a rename is sent.
        /// </summary>
        private string _nombreUsuarioOriginal;
        private string _titularCuentaOriginal;
        private string _numeroContactoOriginal;
        private DateTime _fechaNacimientoOriginal;
        private string _correoAlternativoOriginal;

        // ── Edición de correo ──────────────────────────────────────────
        [ObservableProperty]
        private string emailNuevoInput;

        [ObservableProperty]
        private string codigoVerificacionInput;

        [ObservableProperty]
        private bool editandoCorreo;

        /// <summary>
        /// Set to true once the server accepts a change request, which moves the email flow from
        /// entering the address to entering the code.
        /// </summary>
        [ObservableProperty]
        private bool mostrarVerificacionCodigo;

        /// <summary>
        /// Derived value: it is set only by ActualizarVisibilidadCorreo and should not be assigned
        /// directly.
        /// </summary>
        [ObservableProperty]
        private bool mostrarFormularioEmailNuevo;

        private UsuarioService _usuarioService;

        /// <summary>
        /// Shows the new-address form only while editing and before a code has been requested.
        /// Editing with no code requested gives true; once a code is requested it gives false.
        /// </summary>
        private void ActualizarVisibilidadCorreo()
        {
            MostrarFormularioEmailNuevo = EditandoCorreo && !MostrarVerificacionCodigo;
        }

        /// <summary>
        /// Generated change hooks run on every change of either flag, so the derived visibility
        /// never falls out of step with them.
        /// </summary>
        partial void OnEditandoCorreoChanged(bool value) => ActualizarVisibilidadCorreo();

        partial void OnMostrarVerificacionCodigoChanged(bool value) => ActualizarVisibilidadCorreo();

        #endregion

        #region Constructor

        /// <summary>
        /// Only the data read synchronously from Preferences loads here; the server round trip
        /// waits for ComandoInicial.
        /// </summary>
        public PerfilViewModel(UsuarioService usuarioService)
        {
            Title = AppResources.Perfil ?? "";

            _usuarioService = usuarioService;
            CargarDatosUsuario();
        }

        #endregion

        #region Métodos de acciones

        /// <summary>
        /// Bound as the screen's initial command; it loads the server-side fields that the
        /// constructor cannot await.
        /// </summary>
        [RelayCommand]
        private async Task ComandoInicial() => await CargarPerfilCompletoAsync();

        /// <summary>
        /// Reads cached session values. The email falls back to the login code when no current
        /// email is stored. A licence value of "pago" maps to "RX Pro", and any other value,
        /// including a missing key, maps to "Gratis".
        /// </summary>
        private void CargarDatosUsuario()
        {
            _idUsuario = Preferences.Get("PreIdUsuario", "0");
            _codigoUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
            NombreUsuario = Preferences.Get("PreNombreUsuario", "No registrado");
            NombreUsuarioInput = _nombreUsuarioOriginal = NombreUsuario;
            RolUsuario = AppResources.Administrador ?? "";
            EmailUsuario = Preferences.Get("PreEmailActual", Preferences.Get("PreCodUsuarioLogueado", "No registrado"));
            TipoLicencia = Preferences.Get("PreTipoLicencia", "No registrado") == "pago" ? "RX Pro" : "Gratis";
            FechaRegistro = Preferences.Get("PreFechaCreacion", "No disponible");
        }

        /// <summary>
        /// Returns without changing anything when the email is blank, the call fails or no user
        /// comes back. Any exception is shown through ManejoErrores instead of being thrown.
        /// </summary>
        private async Task CargarPerfilCompletoAsync()
        {
            try
            {
                var resp = !string.IsNullOrWhiteSpace(EmailUsuario)
                    ? await _usuarioService.ObtenerUsuarioPorEmail(EmailUsuario)
                    : null;
                var u = resp?.Success == true ? resp.Data?.Usuario : null;
                if (u == null) return;

                // Chained assignments set the input and its original together, so a freshly loaded
                // form counts as unchanged.
                TitularCuentaInput    = _titularCuentaOriginal    = u.TitularCuenta;
                NumeroContactoInput   = _numeroContactoOriginal   = u.NumeroContacto;
                TelefonoUsuario       = u.NumeroContacto;
                CorreoAlternativoInput= _correoAlternativoOriginal= u.CorreoAlternativo;
                // A null birth date keeps the current value, which is the 1990-01-01 default on
                // first load.
                FechaNacimientoInput  = _fechaNacimientoOriginal  = u.FechaNacimiento ?? FechaNacimientoInput;
            }
            catch (Exception ex) { await ManejoErrores.MostrarMensajeErrorAsync(ex); }
        }

        [RelayCommand]
        private void EditarPerfil() => EditandoPerfil = true;

        /// <summary>
        /// Restores every input from the snapshot. Nothing is sent to the server.
        /// </summary>
        [RelayCommand]
        private void CancelarEdicionPerfil()
        {
            NombreUsuarioInput   = _nombreUsuarioOriginal;
            TitularCuentaInput   = _titularCuentaOriginal;
            NumeroContactoInput  = _numeroContactoOriginal;
            FechaNacimientoInput = _fechaNacimientoOriginal;
            CorreoAlternativoInput = _correoAlternativoOriginal;
            EditandoPerfil = false;
        }

        /// <summary>
        /// Validates the form, sends it, and on success updates the displayed values and the
        /// snapshot. The loading dialog is hidden on each exit path.
        /// </summary>
        [RelayCommand]
        private async Task GuardarPerfil()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(NombreUsuarioInput))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido!, AppResources.NombreUsuarioNoPuedeQuedarVacio!, RxAlertType.Warning);
                    return;
                }
                // The five-character minimum applies only to a name that differs from the original
                // after trimming. For example, an unchanged three-letter name still passes.
                if (NombreUsuarioInput.Trim() != _nombreUsuarioOriginal && NombreUsuarioInput.Trim().Length < 5)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoInvalido!, AppResources.NombreUsuarioMinimo5Caracteres!, RxAlertType.Warning);
                    return;
                }

                // The second argument is false, and it is the same in every ShowLoading call in
                // this class.
                DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

                // The date is sent as text in yyyy-MM-dd form. NombreUsuario is null unless the
                // input differs from the stored original.
                var modelo = new ActualizarPerfilModel
                {
                    IdUsuario           = _idUsuario,
                    CodigoUsuario       = _codigoUsuario,
                    TitularCuenta       = TitularCuentaInput,
                    NumeroContacto      = NumeroContactoInput,
                    FechaNacimiento     = FechaNacimientoInput.ToString("yyyy-MM-dd"),
                    CorreoAlternativo   = CorreoAlternativoInput,
                    NombreUsuario       = NombreUsuarioInput != _nombreUsuarioOriginal ? NombreUsuarioInput : null
                };

                var resp = await _usuarioService.ActualizarPerfil(modelo);

                // The dialog is hidden before any alert is shown. The finally block hides it again
                // for the exception path.
                DialogService.HideLoading();

                if (resp == null || !resp.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta!, resp?.Message ?? AppResources.NoSePudoActualizarElPerfil!, RxAlertType.Warning);
                    return;
                }

                // A non-null name in the model means a rename was sent, so only then are the
                // display name and its Preferences key updated.
                if (modelo.NombreUsuario != null)
                {
                    NombreUsuario = NombreUsuarioInput;
                    Preferences.Set("PreNombreUsuario", NombreUsuarioInput);
                }
                TelefonoUsuario       = NumeroContactoInput;
                // Refreshing the snapshot means a later cancel restores the values just saved, not
                // the ones loaded earlier.
                _nombreUsuarioOriginal    = NombreUsuarioInput;
                _titularCuentaOriginal    = TitularCuentaInput;
                _numeroContactoOriginal   = NumeroContactoInput;
                _fechaNacimientoOriginal  = FechaNacimientoInput;
                _correoAlternativoOriginal= CorreoAlternativoInput;

                EditandoPerfil = false;
                await RxAlertHelper.ShowAlertAsync(AppResources.PerfilActualizado!, AppResources.TusDatosSeGuardaronCorrectamente!, RxAlertType.Success);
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

        [RelayCommand]
        private void EditarCorreo() => EditandoCorreo = true;

        /// <summary>
        /// Resets both inputs and both flags. Through the change hooks this also hides the
        /// new-address form.
        /// </summary>
        [RelayCommand]
        private void CancelarEdicionCorreo()
        {
            EmailNuevoInput        = string.Empty;
            CodigoVerificacionInput= string.Empty;
            MostrarVerificacionCodigo = false;
            EditandoCorreo = false;
        }

        /// <summary>
        /// Checks the new address, asks for the account password, then asks the server to send a
        /// code.
        /// </summary>
        [RelayCommand]
        private async Task SolicitarCambioEmail()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(EmailNuevoInput))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido!, AppResources.DebesIngresarElNuevoCorreoElectronico!, RxAlertType.Warning);
                    return;
                }

                // The pattern lists only lowercase letters and sets no ignore-case option. It is
                // matched against the trimmed input exactly as typed.
                var emailRegex = new Regex(@"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$");
                if (!emailRegex.IsMatch(EmailNuevoInput.Trim()))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Ups_!, AppResources.IngresaCorreoElectronicoValido!, RxAlertType.Warning);
                    return;
                }

                // Pedir contraseña del admin antes de continuar con el envío del código.
                // Mismo mecanismo que DeleteAccount: DisplayPromptAsync + hash SHA-256 contra la credencial local.
                string? passwordInput = await Shell.Current.DisplayPromptAsync(
                    AppResources.IMPORTANTE ?? "",
                    AppResources.SolicitudPasswordAdminCambioEmail,
                    "OK",
                    "Cancel",
                    AppResources.Contraseña ?? "");

                // A null result means the prompt was dismissed. An empty string is still hashed
                // and compared.
                if (passwordInput == null)
                {
                    return; // User cancelled; no request was made.
                }

                // Only hashes are compared. The stored value comes from
                // ObtenerPasswordJefeLogueadoAsync, which may also move it from Preferences into
                // SecureStorage.
                var util = new Utilidades();
                var myPassword = util.GetSha256(passwordInput);
                var passwordLocal = await ObtenerPasswordJefeLogueadoAsync();

                if (myPassword != passwordLocal)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta!, AppResources.La_contraseña_no_es_correcta, RxAlertType.Warning);
                    return;
                }

                DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

                var resp = await _usuarioService.SolicitarCambioEmail(new SolicitarCambioEmailModel
                {
                    IdUsuario  = _idUsuario,
                    CodigoUsuario = _codigoUsuario,
                    EmailNuevo = EmailNuevoInput.Trim()
                });

                DialogService.HideLoading();

                if (resp == null || !resp.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta!, resp?.Message ?? AppResources.NoSePudoSolicitarCambioCorreo!, RxAlertType.Warning);
                    return;
                }

                // Setting this flag hides the new-address form through ActualizarVisibilidadCorreo
                // and moves the flow to code entry.
                MostrarVerificacionCodigo = true;
                await RxAlertHelper.ShowAlertAsync(AppResources.RevisaTuCorreo!, AppResources.CodigoVerificacionEnviadoNuevoCorreo!, RxAlertType.Success);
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
        /// Sends the code. The new address comes from EmailNuevoInput, which still holds the
        /// requested value until this method clears it on success.
        /// </summary>
        [RelayCommand]
        private async Task VerificarCodigo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(CodigoVerificacionInput))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido!, AppResources.IngresaCodigoLlegoATuCorreo!, RxAlertType.Warning);
                    return;
                }

                DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

                var resp = await _usuarioService.VerificarCambioEmail(new VerificarCambioEmailModel
                {
                    IdUsuario    = _idUsuario,
                    CodigoUsuario= _codigoUsuario,
                    Codigo       = CodigoVerificacionInput.Trim()
                });

                DialogService.HideLoading();

                if (resp == null || !resp.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta!, resp?.Message ?? AppResources.CodigoNoValido!, RxAlertType.Warning);
                    return;
                }

                EmailUsuario = EmailNuevoInput.Trim();
                // Persisted under the key that CargarDatosUsuario reads first, so the next session
                // starts with the new address.
                Preferences.Set("PreEmailActual", EmailUsuario);

                // The verification flag is cleared before the editing flag, and both are false
                // afterwards, so the derived form flag ends false.
                MostrarVerificacionCodigo = false;
                EditandoCorreo = false;
                EmailNuevoInput = string.Empty;
                CodigoVerificacionInput = string.Empty;

                await RxAlertHelper.ShowAlertAsync(AppResources.CorreoActualizado!, AppResources.CorreoElectronicoActualizadoCorrectamente!, RxAlertType.Success);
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
        /// Delete the current account after password verification.
        /// </summary>
        [RelayCommand]
        private async Task DeleteAccount()
        {
            // Supervisor and Cobrador roles are turned away before any prompt is shown.
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor" ||
                Preferences.Get("PreRolLogueado", "") == "Cobrador")
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Acceso_Restringido_ ?? "",
                    AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                    RxAlertType.Success);
                return;
            }

            var passwordIngresado = await Shell.Current.DisplayPromptAsync(
                AppResources.IMPORTANTE ?? "",
                AppResources.MensajeEliminacionCuenta ?? "",
                "OK",
                "Cancel",
                AppResources.Contraseña ?? "");

            // A cancelled prompt returns before the try block, so no loading dialog is shown.
            if (passwordIngresado == null) return;

            try
            {
                DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

                var utilidades = new Utilidades();
                var myPassword = utilidades.GetSha256(passwordIngresado);
                var passwordLocal = await ObtenerPasswordJefeLogueadoAsync();

                if (myPassword == passwordLocal)
                {
                    var nombreUsuario = Preferences.Get("PreNombreUsuario", "");
                    var codigoUsuario = Preferences.Get("PreCodUsuarioLogueado", "");

                    // The name and code sent with the deletion request are read from Preferences,
                    // not from the view model's fields.
                    await _usuarioService.EliminarCuenta(new UsuarioModel
                    {
                        NombreUsuario = nombreUsuario ?? "",
                        CodigoUsuario = codigoUsuario ?? ""
                    });

                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Cuenta_eliminada ?? "",
                        AppResources.MensajeCuentaEliminada ?? "",
                        RxAlertType.Success);

                    // Local data is cleared only after the deletion request has completed without
                    // throwing. The root page is then replaced, which drops the current navigation
                    // stack.
                    Preferences.Clear();
                    SecureStorage.Default.Remove("PreCredencialClave");
                    SecureStorage.Default.Remove("PrePasswordJefeLogueado");
                    Application.Current!.Windows[0].Page = new NavigationPage(new LoginView(new LoginViewModel()));
                    return;
                }

                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta!, AppResources.La_contraseña_no_es_correcta, RxAlertType.Success);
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
        /// Prefers the SecureStorage value. If reading it throws, that entry is removed and the
        /// Preferences value is tried. A Preferences value is copied into SecureStorage and its
        /// Preferences key is removed even if the copy fails, in which case the exception reaches
        /// the caller's handler. When neither store has a value, it returns an empty string.
        /// </summary>
        private async Task<string> ObtenerPasswordJefeLogueadoAsync()
        {
            try
            {
                var securePassword = await SecureStorage.Default.GetAsync("PrePasswordJefeLogueado");
                if (!string.IsNullOrEmpty(securePassword))
                {
                    // Borrado best-effort de la key legacy en Preferences.
                    Preferences.Remove("PrePasswordJefeLogueado");
                    return securePassword;
                }
            }
            catch
            {
                SecureStorage.Default.Remove("PrePasswordJefeLogueado");
            }

            var passwordLegacy = Preferences.Get("PrePasswordJefeLogueado", "");
            if (!string.IsNullOrEmpty(passwordLegacy))
            {
                try
                {
                    await SecureStorage.Default.SetAsync("PrePasswordJefeLogueado", passwordLegacy);
                }
                finally
                {
                    Preferences.Remove("PrePasswordJefeLogueado");
                }
            }

            return passwordLegacy;
        }


        #endregion
    }
}
