/*
 * Drives the login screen: it restores remembered credentials, downloads server-wide settings,
 * authenticates one of three roles, and replaces the root page with a role-specific shell menu.
 * ComandoInicial runs first. It fills the username and role, caches server values such as support
 * lines and the latest build code in Preferences, and may show an update message. Login then
 * checks terms, connectivity and fields, hashes the password, and calls the service for the chosen
 * role. It checks access flags, device binding and the cut-off date, writes session keys to
 * Preferences, builds the menu, and finally loads company, cash-close and late-interest data.
 * Those later helpers read the session keys written earlier, so the order of writes matters. A
 * remembered password lives in SecureStorage and is migrated out of any older Preferences copy
 * when read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using JALRONO.Controls;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using JALRONO.Views;
using System.Runtime.InteropServices;

namespace JALRONO.ViewModels
{
    public partial class LoginViewModel : BaseViewModel
    {

        /// <summary>
        /// Bound user name. It is trimmed when sent to a service. It is restored from Preferences
        /// when credentials are remembered and cleared after a failed login or a successful
        /// collection-agent login.
        /// </summary>
        [ObservableProperty]
        private string username;

        /// <summary>
        /// Typed password. A non-empty value always wins over the remembered one. When it is empty
        /// or whitespace, ObtenerPasswordParaLoginAsync may fall back to the stored password.
        /// </summary>
        [ObservableProperty]
        private string password;

        /// <summary>
        /// Selected role display name, compared in Login against fixed spellings. A null value
        /// stops Login with an alert. An empty string restored from Preferences passes that check,
        /// matches no branch, and ends in the incorrect-data alert.
        /// </summary>
        [ObservableProperty]
        private string rol;

        /// <summary>
        /// Role names offered to the picker. The first two come from localized resources and may be
        /// null-coalesced to empty. The third is the literal that the supervisor branch in Login
        /// compares against.
        /// </summary>
        public ObservableCollection<string> ListaRoles { get; } = new ObservableCollection<string>();

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        bool _isPassword = true;

        [ObservableProperty]
        private bool showPassword;

        /// <summary>
        /// Filled at the end of ComandoInicial with the localized label and
        /// VersionTracking.CurrentVersion.
        /// </summary>
        [ObservableProperty]
        private string versionName;

        /// <summary>
        /// Set together with IsVisibleMensaje only when the installed build number is lower than
        /// the server's current build code.
        /// </summary>
        [ObservableProperty]
        private string mensaje;

        [ObservableProperty]
        private bool isVisibleMensaje;

        [ObservableProperty]
        private string[] items;

        /// <summary>
        /// Each service is created once in the constructor and reused for every command of this
        /// instance.
        /// </summary>
        private MensajeService _mensajeService;

        private UsuarioService _usuarioService;

        private CobradorService _cobradorService;

        private SupervisorService _supervisorService;

        private ConfigInicialService _configInicialService;

        private ConfiguracionGeneralService _configuracionGeneralService;

        private BaseService _baseService;

        private EmpresaService _empresaService;

        /// <summary>
        /// Makes CargarCredencialesRecordadasAsync run once per instance, so a repeated
        /// ComandoInicial does not overwrite what the user has typed since.
        /// </summary>
        private bool credencialesRecordadasCargadas;

        [ObservableProperty]
        private bool terminosAceptados;

        /// <summary>
        /// Starts from the PreRecordarCredenciales preference. It decides whether
        /// VerificarCredenciales stores or erases the user, role and password after the server
        /// accepts them.
        /// </summary>
        [ObservableProperty]
        private bool recordarCredenciales;

        /// <summary>
        /// True while the password field should be locked because the remembered password will be
        /// used. Changing it also refreshes the two derived properties below.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PuedeEditarContrasena))]
        [NotifyPropertyChangedFor(nameof(MostrarVolverAContrasenaGuardada))]
        private bool hayContrasenaGuardada;

        /// <summary>
        /// True when a remembered password exists in storage, even if the user has chosen to type a
        /// different one.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MostrarVolverAContrasenaGuardada))]
        private bool hayCredencialGuardadaDisponible;

        /// <summary>
        /// Set when the user opts to type a new password. While set, ObtenerPasswordParaLoginAsync
        /// no longer falls back to the remembered password.
        /// </summary>
        private bool quiereContrasenaNueva;

        /// <summary>
        /// The password entry is editable exactly when no saved password is in use.
        /// </summary>
        public bool PuedeEditarContrasena => !HayContrasenaGuardada;

        /// <summary>
        /// Offers the way back to the saved password only while the field is editable and a saved
        /// password exists. For example, after UsarOtraContrasena both conditions hold and this
        /// becomes true.
        /// </summary>
        public bool MostrarVolverAContrasenaGuardada => PuedeEditarContrasena && HayCredencialGuardadaDisponible;

        /// <summary>
        /// Generated hook from the ObservableProperty attribute. It runs after every Password
        /// assignment.
        /// </summary>
        partial void OnPasswordChanged(string value)
        {
            // Typing anything unlocks manual entry. Clearing the field, as UsarContrasenaGuardada
            // does, leaves the flag as it was.
            if (!string.IsNullOrEmpty(value))
                HayContrasenaGuardada = false;
        }

        /// <summary>
        /// Turning remembering off hides every saved-password option at once. Turning it on changes
        /// nothing until RevisarContrasenaGuardadaAsync or a login runs.
        /// </summary>
        partial void OnRecordarCredencialesChanged(bool value)
        {
            if (!value)
            {
                HayContrasenaGuardada = false;
                HayCredencialGuardadaDisponible = false;
            }
        }

        /// <summary>
        /// Switches from the stored password to manual entry.
        /// </summary>
        [RelayCommand]
        private void UsarOtraContrasena()
        {
            // Both flags are needed: unlocking the field alone would still let
            // ObtenerPasswordParaLoginAsync use the stored password when the field is left empty.
            HayContrasenaGuardada = false;
            quiereContrasenaNueva = true;
        }

        /// <summary>
        /// Returns to the stored password.
        /// </summary>
        [RelayCommand]
        private void UsarContrasenaGuardada()
        {
            // Clearing first matters because a non-empty Password always takes precedence in
            // ObtenerPasswordParaLoginAsync.
            Password = string.Empty;
            HayContrasenaGuardada = true;
            quiereContrasenaNueva = false;
        }

        /// <summary>
        /// Re-reads storage to decide whether a saved password can be offered. The field is locked
        /// only if the user has not already typed something.
        /// </summary>
        public async Task RevisarContrasenaGuardadaAsync()
        {
            // Without remembering there is nothing to offer, and the flags are left untouched.
            if (!RecordarCredenciales)
                return;

            // This read also migrates or removes any plain Preferences copy; see
            // ObtenerClaveRecordadaAsync.
            var claveRecordada = await ObtenerClaveRecordadaAsync();
            HayCredencialGuardadaDisponible = !string.IsNullOrEmpty(claveRecordada);

            // Whitespace counts as empty here, matching the test in ObtenerPasswordParaLoginAsync.
            if (HayCredencialGuardadaDisponible && string.IsNullOrWhiteSpace(Password))
            {
                HayContrasenaGuardada = true;
                quiereContrasenaNueva = false;
            }
        }

        /// <summary>
        /// Reads the remember flag, creates the services, fills the role list, and makes sure the
        /// terms key exists. It restores or erases remembered data depending on the flag.
        /// </summary>
        public LoginViewModel()
        {
            // Assigning the property runs OnRecordarCredencialesChanged. When the value is false,
            // that clears both saved-password flags.
            RecordarCredenciales = Preferences.Get("PreRecordarCredenciales", false);

            _mensajeService = new MensajeService();
            _usuarioService = new UsuarioService();
            _cobradorService = new CobradorService();
            _supervisorService = new SupervisorService();
            _configInicialService = new ConfigInicialService();
            _empresaService = new EmpresaService();
            _baseService = new BaseService();
            _configuracionGeneralService = new ConfiguracionGeneralService();

            // The two localized role names may be null in the resources, and the coalescing keeps
            // the collection free of nulls.
            ListaRoles.Add(AppResources.Administrador ?? "");
            ListaRoles.Add(AppResources.Agente_de_cobro ?? "");
            ListaRoles.Add("Supervisor");

            // Comprobar si "TerminosAceptados" está en preferences, si no crear y establecer a false
            if (!Preferences.ContainsKey("TerminosAceptados"))
            {
                // Creates the key with false so ValidaTerminosYCondiciones reads a defined value
                // on first launch.
                Preferences.Set("TerminosAceptados", false);
            }

            // Restores user and role eagerly so the fields show even before ComandoInicial runs.
            // The password is read later and asynchronously.
            if (Preferences.Get("PreRecordarCredenciales", false) == true)
            {
                Username = Preferences.Get("PreCredencialUsuario", "");
                Rol = Preferences.Get("PreCredencialRol", "");
            }
            else
            {
                // With remembering off, any stored password is erased from both SecureStorage and
                // the older Preferences location.
                SecureStorage.Default.Remove("PreCredencialClave");
                Preferences.Remove("PreCredencialClave");
            }

        }

        /// <summary>
        /// Startup command. It loads remembered credentials before anything else, then requires
        /// internet and downloads the server message with id "1", caching its settings in
        /// Preferences for later use by this and other screens.
        /// </summary>
        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                // Runs before the connectivity check, so remembered credentials appear even
                // offline.
                await CargarCredencialesRecordadasAsync();

                // Any state other than full internet access stops here, and none of the server
                // settings below are refreshed.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Sin_internet, AppResources.Revisa_la_conexión_a_internet, RxAlertType.Success);
                    return;
                }

                // A failed response shows the server message, or a generic text when that is null,
                // and returns before any preference is written.
                var tr2 = await _mensajeService.ObtenerMensajesPorId("1");
                if (!tr2.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, tr2.Message ?? "Ocurrió un error al procesar la solicitud", RxAlertType.Error);
                    return;
                }
                var oMensaje = tr2.Data;
                // A successful response with no data is treated like a failure.
                if (oMensaje == null)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, "No se recibió información del servidor.", RxAlertType.Error);
                    return;
                }

                // Null strings are stored as empty strings. Login, IrARegistroView and
                // OpenWhatsapp read these keys later.
                Preferences.Set("PreDetalleMensaje", oMensaje.DetalleMensaje ?? "");
                Preferences.Set("PreLineaSoporte", oMensaje.LineaSoporte ?? "");
                Preferences.Set("PreMaximoClientesPorRuta", oMensaje.MaximoClientesPorRuta);
                Preferences.Set("PreLineaLicencias", oMensaje.LineaLicencias ?? "");
                Preferences.Set("PrePermiteRegistros", oMensaje.PermiteRegistros ?? "");
                // VersionCodeActual is read back immediately below with an int default, so the
                // server value is compared as a number.
                Preferences.Set("PreVersionCodeActual", oMensaje.VersionCodeActual);
                Preferences.Set("PreLimiteClientesGratis", oMensaje.LimiteClientesGratis);

                Preferences.Set("PreFechaServidor", oMensaje.FechaServidor);

                // CurrentBuild must parse as an integer. Otherwise Convert throws and the catch
                // below reports it. Example: build "41" with server code 42 makes 41 < 42 true and
                // shows the stored detail message.
                var codigoInternoApp = Convert.ToInt32(VersionTracking.CurrentBuild);
                var codigoActual = Preferences.Get("PreVersionCodeActual", 0);
                if (codigoInternoApp < codigoActual)
                {
                    Mensaje = Preferences.Get("PreDetalleMensaje", "");
                    IsVisibleMensaje = true;
                }

                // The version label is set only on this success path. The early returns above
                // leave it blank.
                VersionName = AppResources.Versión + ": " + VersionTracking.CurrentVersion;
            }
            catch (Exception ex)
            {
                // Any exception in the flow, including parsing or service errors, is shown through
                // the shared error handler instead of propagating.
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Main login command. It checks terms, then runs at most one role branch, because Rol
        /// matches at most one set of spellings. Each branch may return early with an alert.
        /// mostrarMensajeUsuario stays true unless a branch reaches its menu-building step, and in
        /// that case the generic incorrect-data alert shows at the end.
        /// </summary>
        [RelayCommand]
        private async Task Login()
        {
            // Runs outside the try, so this check and its alert happen even before connectivity is
            // tested.
            var continuar = await ValidaTerminosYCondiciones();
            if (!continuar)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Términos_y_Condiciones, AppResources.Debes_aceptar_los_términos_y_condiciones_para_continuar, RxAlertType.Info);
                return;
            }

            // Cleared only where a role's menu is built. Any path that reaches the end without
            // building one falls into the incorrect-data alert.
            bool mostrarMensajeUsuario = true;

            try
            {
                // The check uses the same rule as ComandoInicial: only full internet access
                // continues.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Sin_internet, AppResources.Revisa_la_conexión_a_internet, RxAlertType.Warning);
                    return;
                }

                // The login password is either the typed one or the remembered one; see
                // ObtenerPasswordParaLoginAsync. An empty result also covers the case where the
                // user chose to type a new password but left the field blank.
                var passwordParaLogin = await ObtenerPasswordParaLoginAsync();
                if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(passwordParaLogin))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.DebesIngresarUsuarioYContraseña, RxAlertType.Warning);
                    return;
                }

                // Only null is caught here. An empty role falls through every branch to the
                // incorrect-data alert.
                if (Rol == null)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, AppResources.DebesSeleccionarTuRol, RxAlertType.Warning);
                    return;
                }

                // The services receive the output of GetSha256 on the trimmed password. The
                // untrimmed plain password is what VerificarCredenciales keeps when remembering.
                JALRONO.Resources.Shared.Utilidades utilidades = new JALRONO.Resources.Shared.Utilidades();
                var myPassword = utilidades.GetSha256(passwordParaLogin.Trim());
                string codUser;
                ConfigInicialModel configDefault;
                DateTime fechaComparacionCinco; // Fecha de corte en la cual validaremos cinco días antes de la fecha de corte
                DateTime fechaComparacionCuatro; // Fecha de corte en la cual validaremos cuatro días antes de la fecha de corte
                DateTime fechaComparacionTres; // Fecha de corte en la cual validaremos tres días antes de la fecha de corte
                DateTime fechaComparacionDos; // Fecha de corte en la cual validaremos dos días antes de la fecha de corte
                DateTime fechaComparacionUno; // Fecha de corte en la cual validaremos un días antes de la fecha de corte
                DateTime fechaComparacionHoy; // Fecha de corte en la cual validaremos si el día de hoy es la fecha de corte

                // Administrator branch, matched by either of two fixed spellings.
                if (Rol == "Administrador" || Rol == "Administrator")
                {
                    var usuarioJefe = new UsuarioModel
                    {
                        NombreUsuario = Username.Trim(),
                        Password = myPassword
                    };

                    // Sends the user name and hashed password. The response carries access flags,
                    // license type, cut-off and server dates.
                    var response = await _usuarioService.ObtenerUsuario(usuarioJefe);

                    // Stops only when the call both failed and returned no user. A failed response
                    // that still carries data continues to the checks below.
                    if (!response.Success && response.Data == null)
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Información ?? "",
                            "Datos incorrectos",
                            RxAlertType.Info
                        );
                        return;
                    }
                    // Credentials are saved or erased before the access and license checks, so a
                    // remembered password is kept even when a later check blocks this login.
                    await VerificarCredenciales(passwordParaLogin);
                    var item = response.Data;
                    // Full access needs both TieneAcceso "Y" and AccesoRutaX 1. Other combinations
                    // go to the else branch, which alerts on the two known blocked cases.
                    if (item.TieneAcceso == "Y" && item.AccesoRutaX == 1)
                    {
                        // Only paid licenses are held to the cut-off date. Other license types
                        // skip the check.
                        if (item.TipoLicencia == "pago")
                        {
                            // Returns true while the server date is on or before the cut-off date.
                            // A false result blocks login with the payment-pending alert built
                            // from the cached license and support lines.
                            var mostrarMensaje = await ValidarFechaDeCorte(item);

                            if (!mostrarMensaje)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Pago_pendiente_, ($"{AppResources.mensaje4vencimiento} {Preferences.Get("PreLineaLicencias", "")} para realizar el pago y activar de nuevo tu licencia." + "\n\n" + $"También puedes escribirnos al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example. Recuerda verificar tu fecha de corte en el menú 'Mi fecha de corte'"), RxAlertType.Info);
                                return;
                            }
                        }
                        // Keeps the Password value returned by the server in SecureStorage under
                        // its own key.
                        await GuardarPasswordJefeLogueadoAsync(item.Password);
                        // Falls back to the email as the user code when CodigoUsuario is null or
                        // empty. The config, company and interest lookups are keyed by this value.
                        Preferences.Set("PreCodUsuarioLogueado", !string.IsNullOrEmpty(item.CodigoUsuario) ? item.CodigoUsuario : item.Email);
                        Preferences.Set("PreEmailActual", item.Email);
                        Preferences.Set("PreFechaCorte", item.FechaCorte);
                        Preferences.Set("PreIdUsuario", item.IdUsuario);
                        Preferences.Set("PreNombreUsuario", item.NombreUsuario);

                        // Consulta para traer la configuración incial creada por el usuario logueado
                        codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                            // IdCobrador 0 marks the administrator's own initial configuration, as
                            // opposed to one belonging to a collection agent.
                            var configInicial = new ConfigInicialModel
                        {
                            CodigoUsuarioCreador = codUser,
                            IdCobrador = 0
                        };
                        // The response decides the next step. If the request failed with no data,
                        // defaults are created. If it returned data, that data is used only when
                        // it belongs to this user with IdCobrador 0, and defaults are created
                        // otherwise.
                        var response1 = await _configInicialService.ObtenerMiConfigInicial(configInicial);
                        if (!response1.Success && response1.Data == null)
                        {
                            // Default settings for a new configuration. The result of the create
                            // call is not checked in this branch, and the local printer
                            // preferences are written either way.
                            configDefault = new ConfigInicialModel
                            {
                                ImprimirEstadoCuenta = "N",
                                NombreImpresora = AppResources.Seleccione_una_impresora___ ?? "",
                                OcultarClientesPago = "N",
                                VerSoloClientesPaganHoy = "N",
                                OmitirSabados = "N",
                                OmitirDomingos = "Y",
                                OcultarClientesSinSaldo = "N",
                                MostrarEmpresaEnTicket = "N",
                                CodigoUsuarioCreador = codUser,
                                IdCobrador = 0
                            };
                            await _configInicialService.CrearConfigInicial(configDefault);

                            Preferences.Set("PreHabilitaImpresionEstadoCuenta", configDefault.ImprimirEstadoCuenta);
                            Preferences.Set("PreNombreImpresora", configDefault.NombreImpresora);
                        }
                        else
                        {
                            #region Verificar si existe configuración inicial creada en azure
                            // Data from a successful response is accepted only if it matches both
                            // the requested creator code and IdCobrador 0.
                            bool existeConfigInicialEnAzure = false;
                            var oConfigInicialAzure = response1.Data;
                            if (oConfigInicialAzure != null && oConfigInicialAzure.CodigoUsuarioCreador == codUser && oConfigInicialAzure.IdCobrador == 0)
                            {
                                existeConfigInicialEnAzure = true;
                                Preferences.Set("PreHabilitaImpresionEstadoCuenta", oConfigInicialAzure.ImprimirEstadoCuenta);
                                Preferences.Set("PreNombreImpresora", oConfigInicialAzure.NombreImpresora);
                            }
                            #endregion
                            if (!existeConfigInicialEnAzure)
                            {
                            configDefault = new ConfigInicialModel
                            {
                                ImprimirEstadoCuenta = "N",
                                NombreImpresora = AppResources.Seleccione_una_impresora___ ?? "",
                                OcultarClientesPago = "N",
                                VerSoloClientesPaganHoy = "N",
                                OmitirSabados = "N",
                                OmitirDomingos = "Y",
                                OcultarClientesSinSaldo = "N",
                                MostrarEmpresaEnTicket = "N",
                                CodigoUsuarioCreador = codUser,
                                IdCobrador = 0
                            };
                                await _configInicialService.CrearConfigInicial(configDefault);

                            Preferences.Set("PreHabilitaImpresionEstadoCuenta", configDefault.ImprimirEstadoCuenta);
                            Preferences.Set("PreNombreImpresora", configDefault.NombreImpresora);
                            }
                        }

                        // The role key is written before CrearMenuDinamicoRolJefe, which builds
                        // nothing unless it reads "Jefe". The later lookup helpers use it too.
                        Preferences.Set("PreRolLogueado", "Jefe");
                        Preferences.Set("PreTipoLicencia", item.TipoLicencia);
                        // Stored as text with a two-digit day, abbreviated month name and
                        // four-digit year in the current culture.
                        Preferences.Set("PreFechaCreacion", item.FechaCreacion.ToString("dd MMM yyyy"));

                        // Keeps the name as typed, untrimmed, for display elsewhere.
                        Preferences.Set("PreNombreLoginExitoso", Username);


                        //Validamos que sea el día cinco de la semana en la cual va a vencer el servicio.
                        if (item.TipoLicencia == "pago")
                        {
                            // Each reminder date is a fixed number of days before the cut-off.
                            // Since the six dates differ, at most one alert fires. Example:
                            // cut-off on day 20 and server date on day 17 matches only the
                            // three-day alert.
                            fechaComparacionCinco = item.FechaCorte.AddDays(-5);
                            fechaComparacionCuatro = item.FechaCorte.AddDays(-4);
                            fechaComparacionTres = item.FechaCorte.AddDays(-3);
                            fechaComparacionDos = item.FechaCorte.AddDays(-2);
                            fechaComparacionUno = item.FechaCorte.AddDays(-1);
                            fechaComparacionHoy = item.FechaCorte;

                            // Exact equality with the date part of the server time, so a reminder
                            // matches only when FechaCorte has no time-of-day part.
                            if (item.FechaServidor.Date == fechaComparacionCinco)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_en} 5 {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                            if (item.FechaServidor.Date == fechaComparacionCuatro)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_en} 4 {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                            if (item.FechaServidor.Date == fechaComparacionTres)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_en} 3 {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                            if (item.FechaServidor.Date == fechaComparacionDos)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_en} 2 {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                            if (item.FechaServidor.Date == fechaComparacionUno)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_en} 1 {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                            if (item.FechaServidor.Date == fechaComparacionHoy)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, ($"{AppResources.Tu_licencia_vence_hoy}, {AppResources.mensaje1vencimiento} {Preferences.Get("PreLineaLicencias", "")}{AppResources.mensaje2vencimiento} {Preferences.Get("PreLineaSoporte", "")} {AppResources.mensaje3vencimiento}"), RxAlertType.Info);
                            }
                        }
                        // Replaces the root page with a new shell and the administrator menu. This
                        // must follow the PreRolLogueado write above.
                        CrearMenuDinamicoRolJefe();
                        // Marks success, so the final incorrect-data alert is skipped and the
                        // device-maker notice may show.
                        mostrarMensajeUsuario = false;
                    }
                    else
                    {
                        // Equals throws if TieneAcceso is null, and the outer catch then reports
                        // the exception. When TieneAcceso is "Y" with an AccesoRutaX other than 0
                        // or 1, neither alert fires and the flow continues without a menu.
                        if (item.TieneAcceso.Equals("N"))
                        {
                            await RxAlertHelper.ShowAlertAsync("Alerta de Licencia!", "Por algún motivo tu licencia se encuentra bloqueada, por favor contáctanos al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo soporte@support.example para resolver tu inconveniente. Estamos para servirte!", RxAlertType.Warning);
                            return;
                        }
                        else if (item.TieneAcceso == "Y" && item.AccesoRutaX == 0)
                        {
                            await RxAlertHelper.ShowAlertAsync("Alerta de Licencia!", "No tienes licencia habilitada para ingresar a Ruta X, por favor contáctanos al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo soporte@support.example para resolver tu inconveniente. Estamos para servirte!", RxAlertType.Warning);
                            return;
                        }
                    }

                    // These lookups read PreRolLogueado and the user codes written above, so they
                    // must run after those writes.
                    await ObtenerDatosDeEmpresa();
                    await ObtenerUltimoCierreDeCaja();
                    await ObtenerInteresPorAtraso();
                }

                // Collection-agent branch, matched by three fixed role spellings.
                if (Rol == "Agente de Cobro" || Rol == "Collection Agent" || Rol == "Agente de Cobrança")
                {
                    // The device service is resolved from the running MAUI handler. The
                    // null-forgiving operators mean a missing handler or service throws here, and
                    // the outer catch handles it.
                    var deviceService = Application.Current.Handler!.MauiContext!.Services.GetService<IDeviceService>();
                    var currentDeviceId = deviceService!.GetDeviceId();
                    // Stored before the lookup, because the device-binding check below compares
                    // against this preference.
                    Preferences.Set("PreDeviceId", currentDeviceId);
                    var cobrador = new CobradorModel()
                    {
                        UsuarioApp = Username.Trim(),
                        PasswordApp = myPassword
                    };
                    // Agents are looked up by app user and hashed password. Unlike the
                    // administrator branch, only Success is tested before using Data.
                    var rptCob = await _cobradorService.ObtenerCobrador(cobrador);

                    if (rptCob.Success)
                    {
                        // Credentials are saved or erased before the entry fields are cleared, so
                        // the current Username and Rol are the values remembered.
                        await VerificarCredenciales(passwordParaLogin);
                        // Username is cleared here, so the PreNombreLoginExitoso write further
                        // down stores an empty string for agents.
                        Username = string.Empty;
                        Password = string.Empty;
                        var item = rptCob.Data;
                        // Full access needs TieneAcceso "Y" and AccesoRutaX 1, the same rule as
                        // for administrators.
                        if (item.TieneAcceso.Equals("Y") && item.AccesoRutaX == 1)
                        {
                            #region Validar device
                            // An agent with no bound device gets this device id recorded on the
                            // server at first login. Any later login from a different id is
                            // refused.
                            if (string.IsNullOrEmpty(item.Device))
                            {
                                item.Device = Preferences.Get("PreDeviceId", "");
                                await _cobradorService.ActualizarDeviceIdCobrador(item);
                            }
                            else if ( item.Device != Preferences.Get("PreDeviceId", ""))
                            {
                                // A mismatched device stops login after credentials were already
                                // saved and the fields cleared.
                                await RxAlertHelper.ShowAlertAsync("¡Licencia en uso!", "Esta licencia solo se puede utilizar en un dispositivo. Puedes solicitar al administrador que te habilite el acceso a un dispositivo diferente. También puedes escribirnos al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo soporte@support.example para resolver tu inconveniente.", RxAlertType.Warning);
                                return;
                            }
                            #endregion
                            // Agents are always held to the cut-off date, whatever their license
                            // type. The server date must not be later than FechaCorte.
                            if (item.FechaServidor.Date <= item.FechaCorte)
                            {
                                // Session keys for the agent. The boss code and agent id stored
                                // here key the configuration, company, interest and cash-close
                                // lookups that follow.
                                Preferences.Set("PreIdCobradorLogueado", item.IdCobrador);
                                Preferences.Set("PreUsuarioLogueado", item.UsuarioApp);
                                Preferences.Set("PreNombreCobradorLogueado", item.NombreCobrador);
                                Preferences.Set("PreCodigoJefe", item.CodigoJefe);
                                Preferences.Set("PreFechaCorte", item.FechaCorte);
                                Preferences.Set("PreValorMaximoPrestamo", item.ValorMaximoPrestamo);
                                Preferences.Set("PrePorcentajeInteres", item.PorcentajeInteres);
                                Preferences.Set("PreEditaCliente", item.EditaCliente);
                                Preferences.Set("PreEliminaPagosDiaActual", item.EliminaPagosDiaActual);
                                Preferences.Set("PreRegistraGastos", item.RegistraGastos);

                                // Reads back the values just written. The agent's configuration is
                                // identified by the boss code together with the agent id.
                                codUser = Preferences.Get("PreCodigoJefe", "");
                                var id = Preferences.Get("PreIdCobradorLogueado", 0);

                                // Consulta para traer la configuración incial creada por el usuario logueado
                                var configInicial = new ConfigInicialModel
                                {
                                    CodigoUsuarioCreador = codUser,
                                    IdCobrador = id
                                };
                                // For agents, any unsuccessful response leads to creating
                                // defaults, regardless of Data.
                                var response = await _configInicialService.ObtenerMiConfigInicial(configInicial);
                                if (!response.Success)
                                {
                                    // Si no existe configuración inicial creada por el usuario, se crea una con valores por defecto
                                    configDefault = new ConfigInicialModel
                                    {
                                        ImprimirEstadoCuenta = "N",
                                        NombreImpresora = "Seleccione una impresora...",
                                        OcultarClientesPago = "N",
                                        VerSoloClientesPaganHoy = "N",
                                        OmitirSabados = "N",
                                        OmitirDomingos = "Y",
                                        OcultarClientesSinSaldo = "N",
                                        MostrarEmpresaEnTicket = "N",
                                        CodigoUsuarioCreador = codUser,
                                        IdCobrador = id
                                    };
                                    // Unlike the administrator branch, a failed create stops the
                                    // login with an alert, and the printer preferences are not
                                    // written.
                                    var registrarDatosCobrador = await _configInicialService.CrearConfigInicial(configDefault);
                                    if (registrarDatosCobrador.Success)
                                    {
                                        Preferences.Set("PreHabilitaImpresionEstadoCuenta", configDefault.ImprimirEstadoCuenta);
                                        Preferences.Set("PreNombreImpresora", configDefault.NombreImpresora);
                                    }
                                    else
                                    {
                                        await RxAlertHelper.ShowAlertAsync("Alerta!", "Ocurrió un error al crear la configuración inicial del agente de cobro, por favor contáctanos al WhatsApp " + Preferences.Get("PreLineaSoporte", ""), RxAlertType.Success);
                                        return;
                                    }
                                }
                                else
                                {
                                    #region Verificar si existe configuración inicial creada en azure
                                    // A successful response is used only when it matches both the
                                    // boss code and this agent id. Otherwise defaults are created
                                    // as in the failure path.
                                    bool existeConfigInicialEnAzure = false;
                                    var oConfigInicialAzure = response.Data;
                                    if (oConfigInicialAzure != null && oConfigInicialAzure.CodigoUsuarioCreador == codUser && oConfigInicialAzure.IdCobrador == id)
                                    {
                                        existeConfigInicialEnAzure = true;
                                        Preferences.Set("PreHabilitaImpresionEstadoCuenta", oConfigInicialAzure.ImprimirEstadoCuenta);
                                        Preferences.Set("PreNombreImpresora", oConfigInicialAzure.NombreImpresora);
                                    }
                                    #endregion
                                    if (!existeConfigInicialEnAzure) {
                                    // Si no existe configuración inicial creada por el usuario, se crea una con valores por defecto
                                    configDefault = new ConfigInicialModel
                                    {
                                        ImprimirEstadoCuenta = "N",
                                        NombreImpresora = AppResources.Seleccione_una_impresora___ ?? "",
                                        OcultarClientesPago = "N",
                                        VerSoloClientesPaganHoy = "N",
                                        OmitirSabados = "N",
                                        OmitirDomingos = "Y",
                                        OcultarClientesSinSaldo = "N",
                                        MostrarEmpresaEnTicket = "N",
                                        CodigoUsuarioCreador = codUser,
                                        IdCobrador = id
                                    };
                                        await _configInicialService.CrearConfigInicial(configDefault);

                                    Preferences.Set("PreHabilitaImpresionEstadoCuenta", configDefault.ImprimirEstadoCuenta);
                                    Preferences.Set("PreNombreImpresora", configDefault.NombreImpresora);
                                    }
                                }

                                // Must precede CrearMenuDinamicoRolCobrador, which builds nothing
                                // unless this key reads "Cobrador".
                                Preferences.Set("PreRolLogueado", "Cobrador");
                                // The session license type comes from the agent record's
                                // TipoLicenciaAdmin field.
                                Preferences.Set("PreTipoLicencia", item.TipoLicenciaAdmin);
                                Preferences.Set("PreNombreLoginExitoso", Username);

                                //Validamos que sea el día cinco de la semana en la cual va a vencer el servicio.
                                fechaComparacionCinco = item.FechaCorte.AddDays(-5);
                                // These variables hold the offsets in a different order than in
                                // the other branches: fechaComparacionHoy holds four days before,
                                // Uno three, Dos two, Tres one, and Cuatro the cut-off itself.
                                // Each one is paired below with the alert text naming that day
                                // count.
                                fechaComparacionHoy = item.FechaCorte.AddDays(-4);
                                fechaComparacionUno = item.FechaCorte.AddDays(-3);
                                fechaComparacionDos = item.FechaCorte.AddDays(-2);
                                fechaComparacionTres = item.FechaCorte.AddDays(-1);
                                fechaComparacionCuatro = item.FechaCorte;

                                // As with administrators, at most one of these matches, and only
                                // when FechaCorte has no time-of-day part.
                                if (item.FechaServidor.Date == fechaComparacionCinco)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en cinco días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionHoy)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en cuatro días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionUno)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en tres días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionDos)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en dos días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionTres)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en un día, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionCuatro)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence hoy, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }

                                // Builds the agent shell menu, then clears the failure flag.
                                CrearMenuDinamicoRolCobrador();
                                mostrarMensajeUsuario = false;
                            }
                            else
                            {
                                // An expired cut-off stops login after credentials were saved and
                                // the fields cleared.
                                await RxAlertHelper.ShowAlertAsync("Alerta de licencia!", "La fecha de corte de tu licencia a vencido, por favor comunicate con el administrador.", RxAlertType.Warning);
                                return;
                            }
                        }
                        else
                        {
                            // As in the administrator branch, a null TieneAcceso throws into the
                            // outer catch, and unexpected flag combinations continue without a
                            // menu.
                            if (item.TieneAcceso.Equals("N"))
                            {
                                await RxAlertHelper.ShowAlertAsync("Acceso bloqueado!", "Tu acceso se encuentra restringido en este momento, por favor comunicate con el administrador. También es posible que no tengas licencia de RX", RxAlertType.Warning);
                                return;
                            }
                            else if (item.TieneAcceso.Equals("Y") && item.AccesoRutaX == 0)
                            {
                                await RxAlertHelper.ShowAlertAsync("Alerta de licencia!", "No tienes licencia para usar RX. Por favor comunicate con el administrador", RxAlertType.Warning);
                                return;
                            }
                        }

                        // With PreRolLogueado set to "Cobrador", these helpers take their else
                        // branches and use PreCodigoJefe and PreIdCobradorLogueado.
                        await ObtenerDatosDeEmpresa();
                        await ObtenerUltimoCierreDeCaja();
                        await ObtenerInteresPorAtraso();
                    }
                }

                // Supervisor branch. Only the literal "Supervisor" matches, the same string added
                // to ListaRoles.
                if (Rol == "Supervisor")
                {
                    var deviceService = Application.Current.Handler!.MauiContext!.Services.GetService<IDeviceService>();
                    var currentDeviceId = deviceService!.GetDeviceId();
                    Preferences.Set("PreDeviceId", currentDeviceId);
                    var listaSupervisores = new List<SupervisorModel>();
                    // Supervisor accounts are looked up with a "svr_" prefix on the trimmed name.
                    // For example, "ana " becomes "svr_ana".
                    var supervisor = new SupervisorModel()
                    {
                        UsuarioApp = "svr" + "_" + Username.Trim(),
                        PasswordApp = myPassword
                    };
                        var rptSup = await _supervisorService.ObtenerSupervisor(supervisor);

                    // Both success and non-null data are required, so a failure with data counts
                    // as incorrect credentials.
                    if (rptSup.Success && rptSup.Data != null)
                    {
                        await VerificarCredenciales(passwordParaLogin);
                        var item = rptSup.Data;
                        listaSupervisores.Add(item);

                        // Only "N" and "Y" are handled. Any other value skips the device and date
                        // checks and builds no menu, and the final incorrect-data alert then
                        // shows.
                        if (item.TieneAcceso.Equals("N"))
                        {
                            await RxAlertHelper.ShowAlertAsync("Acceso bloqueado!", "Tu acceso se encuentra restringido, por favor comunicate con el administrador.", RxAlertType.Warning);
                            return;
                        }
                        else if (item.TieneAcceso.Equals("Y"))
                        {
                            #region Validar device
                            // The device binding works the same way as for agents: the first login
                            // records this device, and later logins must match it.
                            if (string.IsNullOrEmpty(item.Device))
                            {
                                item.Device = Preferences.Get("PreDeviceId", "");
                                await _supervisorService.ActualizarDeviceIdSupervisor(item);
                            }
                            else if (item.Device != Preferences.Get("PreDeviceId", ""))
                            {
                                await RxAlertHelper.ShowAlertAsync("¡Licencia en uso!", "Esta licencia solo se puede utilizar en un dispositivo. Puedes solicitar al administrador que te habilite el acceso a un dispositivo diferente. También puedes escribirnos al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo soporte@support.example para resolver tu inconveniente.", RxAlertType.Warning);
                                return;
                            }
                            #endregion
                            // Compares date parts on both sides, unlike the agent branch, which
                            // compares against the full FechaCorte.
                            if (item.FechaServidor.Date <= item.FechaCorte.Date)
                            {
                                Preferences.Set("PreUsuarioLogueado", item.UsuarioApp);
                                // The supervisor's user code is set to the boss code, so the later
                                // lookups that treat "Supervisor" like "Jefe" read the boss's
                                // company and interest data.
                                Preferences.Set("PreCodUsuarioLogueado", item.CodigoJefe);
                                Preferences.Set("PreFechaCorte", item.FechaCorte);
                                // IdSupervisor is converted through its text form, so a value that
                                // is not a valid int makes int.Parse throw into the outer catch.
                                Preferences.Set("PreIdUsuario", int.Parse(item.IdSupervisor.ToString()));
                                Preferences.Set("PreNombreUsuario", item.NombreSupervisor);


                                codUser = Preferences.Get("PreCodUsuarioLogueado", "");

                                // The role key drives the lookup helpers. The menu builder for
                                // this role checks Rol instead.
                                Preferences.Set("PreRolLogueado", "Supervisor");
                                // Supervisors get an empty display name instead of the typed user.
                                Preferences.Set("PreNombreLoginExitoso", "");

                                //Validamos que sea el día cinco de la semana en la cual va a vencer el servicio.
                                fechaComparacionCinco = item.FechaCorte.AddDays(-5);
                                // The offsets are in the same order as in the administrator
                                // branch, so at most one reminder fires when FechaCorte has no
                                // time-of-day part.
                                fechaComparacionCuatro = item.FechaCorte.AddDays(-4);
                                fechaComparacionTres = item.FechaCorte.AddDays(-3);
                                fechaComparacionDos = item.FechaCorte.AddDays(-2);
                                fechaComparacionUno = item.FechaCorte.AddDays(-1);
                                fechaComparacionHoy = item.FechaCorte;

                                if (item.FechaServidor.Date == fechaComparacionCinco)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en cinco días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionCuatro)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en cuatro días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionTres)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en tres días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionDos)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en dos días, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionUno)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence en un día, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }
                                if (item.FechaServidor.Date == fechaComparacionHoy)
                                {
                                    await RxAlertHelper.ShowAlertAsync("Alerta!", ($"Tu licencia vence hoy, recuerda realizar tu pago antes de la fecha de corte para evitar la suspensión del servicio, puedes consultar tu fecha de corte en el menú 'Mi fecha de corte'. No se realizan activaciones de licencias sin el pago respectivo. Para más información puedes escribirnos al WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, también puedes escribir al WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o al correo soporte@support.example"), RxAlertType.Info);
                                }

                                // Builds the supervisor menu, which is guarded by Rol rather than
                                // by the preference written above.
                                CrearMenuDinamicoRolSupervisor();
                                mostrarMensajeUsuario = false;
                            }
                            else
                            {
                                await RxAlertHelper.ShowAlertAsync("Alerta de licencia!", "La fecha de corte de tu licencia a vencido, por favor comunicate con el administrador.", RxAlertType.Warning);
                                return;
                            }
                        }

                        // Supervisors skip the last cash-close lookup that the other two roles
                        // run.
                        await ObtenerDatosDeEmpresa();
                        await ObtenerInteresPorAtraso();
                    }
                }

                // Se validan la marca o fabricante del celular luego de pasar el login con éxito.
                if (!mostrarMensajeUsuario) { 
                // Runs only after a role's menu was built. The preference flag inside limits the
                // notice to one showing per install.
                await VerificarFabricanteDispositivoAsync();
                }

                // Reached when no branch built a menu: wrong credentials, an unmatched role, or a
                // fall-through flag combination.
                if (mostrarMensajeUsuario.Equals(true))
                {
                    await RxAlertHelper.ShowAlertAsync("Alerta!", $"Datos incorrectos, también es posible que el usuario ingresado no se encuentre registrado, por favor intenta de nuevo, si deseas puedes comunicarte con nosotros para resolver tu inconveniente en las siguientes lineas de atención: WhatsApp de licencias {Preferences.Get("PreLineaLicencias", "")}, WhatsApp de soporte técnico {Preferences.Get("PreLineaSoporte", "")} o escribenos al correo soporte@support.example", RxAlertType.Warning);
                    // Clears both fields after the alert. Clearing Password does not touch the
                    // saved-password flags.
                    LimpiarCredenciales();
                }
            }
            catch (Exception ex)
            {
                // Service, parsing and navigation exceptions from every branch end here and are
                // shown by the shared handler.
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Called by each role branch after the server accepts the credentials, with the plain
        /// password. It either persists user, role and password or erases all three.
        /// </summary>
        private async Task VerificarCredenciales(string passwordParaRecordar)
        {
            // Stores user and role in Preferences and the password in SecureStorage. The remember
            // preference is set to true only after the secure write succeeds.
            if (RecordarCredenciales == true)
            {
                Preferences.Set("PreCredencialUsuario", Username);
                Preferences.Set("PreCredencialRol", Rol);
                try
                {
                    await GuardarClaveRecordadaAsync(passwordParaRecordar);
                    Preferences.Set("PreRecordarCredenciales", true);
                }
                catch
                {
                    // If SecureStorage fails, remembering is turned off entirely. Assigning the
                    // property also clears the saved-password flags through
                    // OnRecordarCredencialesChanged.
                    SecureStorage.Default.Remove("PreCredencialClave");
                    Preferences.Remove("PreCredencialClave");
                    Preferences.Set("PreRecordarCredenciales", false);
                    RecordarCredenciales = false;
                }
            }
            else
            {
                // Opting out erases every remembered piece, including both password locations, and
                // stores the flag as false.
                Preferences.Remove("PreCredencialUsuario");
                Preferences.Remove("PreCredencialClave");
                SecureStorage.Default.Remove("PreCredencialClave");
                Preferences.Remove("PreCredencialRol");
                Preferences.Set("PreRecordarCredenciales", false);
            }

        }

        /// <summary>
        /// Fills user, role and the saved-password flags from storage once per instance, and only
        /// when remembering is on.
        /// </summary>
        private async Task CargarCredencialesRecordadasAsync()
        {
            if (credencialesRecordadasCargadas || !RecordarCredenciales)
                return;

            // The guard is set before the await, so a second call made while the first is still
            // reading returns immediately.
            credencialesRecordadasCargadas = true;
            Username = Preferences.Get("PreCredencialUsuario", "");
            Rol = Preferences.Get("PreCredencialRol", "");

            // Both flags follow whether a non-empty remembered password exists. A locked field
            // therefore means login will use that stored value.
            var claveRecordada = await ObtenerClaveRecordadaAsync();
            HayContrasenaGuardada = !string.IsNullOrEmpty(claveRecordada);
            HayCredencialGuardadaDisponible = HayContrasenaGuardada;
        }

        /// <summary>
        /// Chooses the password used by Login, in this order: typed text, then nothing if
        /// remembering is off or a new password was requested, then the remembered password.
        /// </summary>
        private async Task<string> ObtenerPasswordParaLoginAsync()
        {
            // Whitespace-only input counts as empty and falls through to the stored password.
            if (!string.IsNullOrWhiteSpace(Password))
                return Password;

            // An empty return makes Login show the required-field alert.
            if (!RecordarCredenciales || quiereContrasenaNueva)
                return string.Empty;

            // May still return empty if nothing is stored or storage fails.
            return await ObtenerClaveRecordadaAsync();
        }

        /// <summary>
        /// Reads the remembered password from SecureStorage. If that is empty and an older plain
        /// copy exists in Preferences, the copy is moved into SecureStorage. Every path removes the
        /// Preferences copy, so after this call the password exists at most in SecureStorage.
        /// </summary>
        private async Task<string> ObtenerClaveRecordadaAsync()
        {
            var claveRecordada = string.Empty;
            try
            {
                // A missing key yields null, which becomes an empty string.
                claveRecordada = await SecureStorage.Default.GetAsync("PreCredencialClave") ?? string.Empty;
            }
            catch
            {
                // A read failure, for example an entry that can no longer be decrypted, drops the
                // secure entry, and the method continues as if nothing were stored.
                SecureStorage.Default.Remove("PreCredencialClave");
            }

            var claveLegacy = Preferences.Get("PreCredencialClave", "");
            // Migration happens only when the secure value is empty and the older copy is not.
            if (string.IsNullOrEmpty(claveRecordada) && !string.IsNullOrEmpty(claveLegacy))
            {
                try
                {
                    // On success, GuardarClaveRecordadaAsync has already removed the Preferences
                    // copy.
                    await GuardarClaveRecordadaAsync(claveLegacy);
                    claveRecordada = claveLegacy;
                }
                catch
                {
                    // A failed migration discards both copies rather than leaving the password in
                    // plain preferences.
                    SecureStorage.Default.Remove("PreCredencialClave");
                    Preferences.Remove("PreCredencialClave");
                    claveRecordada = string.Empty;
                }
            }
            else
            {
                // When the secure value exists, or neither exists, any leftover plain copy is
                // removed.
                Preferences.Remove("PreCredencialClave");
            }

            return claveRecordada;
        }

        /// <summary>
        /// Writes the remembered password to SecureStorage, with null saved as empty.
        /// </summary>
        private async Task GuardarClaveRecordadaAsync(string clave)
        {
            try
            {
                await SecureStorage.Default.SetAsync("PreCredencialClave", clave ?? string.Empty);
            }
            finally
            {
                // The finally block removes the plain copy even when the secure write throws. The
                // exception still reaches the caller, where VerificarCredenciales turns
                // remembering off.
                Preferences.Remove("PreCredencialClave");
            }
        }

        /// <summary>
        /// Keeps the administrator's password value from the server response in SecureStorage. Any
        /// copy under the same key in Preferences is removed even if the write fails.
        /// </summary>
        private async Task GuardarPasswordJefeLogueadoAsync(string passwordHash)
        {
            try
            {
                await SecureStorage.Default.SetAsync("PrePasswordJefeLogueado", passwordHash ?? string.Empty);
            }
            finally
            {
                Preferences.Remove("PrePasswordJefeLogueado");
            }
        }

        /// <summary>
        /// Clears only the entry fields. Role and saved-password state are kept.
        /// </summary>
        private void LimpiarCredenciales()
        {
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// On Android devices from the listed makers, shows a one-time notice about background
        /// restrictions. Other platforms and makers see nothing.
        /// </summary>
        private async Task VerificarFabricanteDispositivoAsync()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // The maker name is lower-cased and matched by substring, so any reported maker
                // containing one of the names matches. A null maker matches none.
                var fabricante = DeviceInfo.Manufacturer?.ToLower();

                if (fabricante?.Contains("oppo") == true ||
                        fabricante?.Contains("xiaomi") == true ||
                        fabricante?.Contains("huawei") == true ||
                        fabricante?.Contains("vivo") == true)
                {
                    // Verificar si ya se mostró antes para no molestar
                    if (!Preferences.Get("AdvertenciaFabricanteMostrada", false))
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            "Atención",
                            "Tu dispositivo puede cerrar RX al bloquearse o cambiar de aplicación. Para evitarlo, ve a:\n\nAjustes > Batería > Inicio de aplicaciones (o Administración de batería),\n\nBusca RX y actívalo para que pueda ejecutarse en segundo plano.",
                            RxAlertType.Success
                        );

                        // Guardar flag para que no se repita
                        Preferences.Set("AdvertenciaFabricanteMostrada", true);
                    }
                }
            }
        }

        private async Task<bool> ValidarFechaDeCorte(UsuarioModel usuario)
        {
            // Compares date parts only. Example: with the cut-off on day 10, a server date of day
            // 10 passes and day 11 fails.
            return (usuario.FechaServidor.Date <= usuario.FechaCorte.Date);
        }

        /// <summary>
        /// Opens the sign-up screen unless the cached server setting forbids new registrations.
        /// </summary>
        [RelayCommand]
        private async Task IrARegistroView()
        {
            try
            {
                // Only the exact value "N" blocks. An empty value, as before ComandoInicial has
                // loaded the setting, allows registration.
                if (Preferences.Get("PrePermiteRegistros", "") == "N")
                {
                    await RxAlertHelper.ShowAlertAsync("¡IMPORTANTE!", "En este momento no estamos permitiendo nuevos registros. Por favor escríbenos al WhatsApp de soporte mediante el ícono que se encuentra en la parte inferior de esta pantalla, con gusto te brindaremos toda la información que requieras y podemos ayudar a crear tu cuenta.", RxAlertType.Info);
                }
                else
                {
                    // Navigation uses the page of the first application window. If there is no
                    // window or page, nothing happens.
                    var navigatePage = Application.Current?.Windows.FirstOrDefault()?.Page;
                    if (navigatePage is not null)
                    {
                        await navigatePage.Navigation.PushAsync(new RegistroView(new RegistroViewModel()));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any navigation error shows a generic localized error instead of the exception.
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_ ?? "",
                    RxAlertType.Error);
            }
        }

        /// <summary>
        /// Pushes the password-recovery screen with a fresh UsuarioService. Errors are handled as
        /// in IrARegistroView.
        /// </summary>
        [RelayCommand]
        private async Task IrARecuperarPasswordView()
        {
            try
            {
                var mainPage = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (mainPage != null)
                {
                    // Builds a new view model and service for each visit, so no state is shared
                    // with this screen's services.
                    await mainPage.Navigation.PushAsync(new RecuperarPasswordView(
                        new RecuperarPasswordViewModel(new UsuarioService())));
                }
            }
            catch (Exception ex)
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_ ?? "",
                    RxAlertType.Error);
            }
        }

        /// <summary>
        /// Opens a chat link for one of the two support lines cached by ComandoInicial.
        /// </summary>
        [RelayCommand]
        private async Task OpenWhatsapp(string line)
        {
            try
            {
                # region Abrir enlace whatsapp
                // Only the exact argument "licencias" picks the license line. Any other value,
                // including null, picks the support line.
                var linea = line == "licencias" ? Preferences.Get("PreLineaLicencias", "") : Preferences.Get("PreLineaSoporte", "");
                // If ComandoInicial has not stored the lines yet, the number part of the link is
                // empty.
                await Launcher.OpenAsync("https://wa.me/" + linea);
                #endregion
            }
            catch (Exception ex)
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_ ?? "",
                    RxAlertType.Error);
            }
        }

        /// <summary>
        /// This and the three commands below simply open fixed external links through the platform
        /// launcher, with no error handling of their own.
        /// </summary>
        [RelayCommand]
        private async Task IrATienda()
        {
            await Launcher.OpenAsync("https://downloads.example/#descargas");
        }

        [RelayCommand]
        private async Task PagarConPaypal()
        {
            await Launcher.OpenAsync("https://paypal.me/ExampleAccount?locale.x=es_XC");
        }

        [RelayCommand]
        private async Task GoToYoutube()
        {
            await Launcher.OpenAsync("https://www.youtube.com/playlist?list=EXAMPLE_PLAYLIST_ID");
        }

        [RelayCommand]
        private async Task IrAInstagram()
        {
            await Launcher.OpenAsync("https://www.instagram.com/example_account/");
        }

        /// <summary>
        /// Pushes the terms screen onto the first window's navigation stack. When there is no page
        /// it only writes a console message.
        /// </summary>
        [RelayCommand]
        private async Task IrATerminosView()
        {
            try
            {
                var mainPageShell = Application.Current?.Windows.FirstOrDefault()?.Page;
                if (mainPageShell != null)
                {
                    // Navega a TerminosYCondicionesView
                    await mainPageShell.Navigation.PushAsync(new TerminosYCondicionesView(new TerminosYCondicionesViewModel()));
                }
                else
                {
                    Console.WriteLine("La página principal no es un NavigationPage.");
                }
            }
            catch (Exception ex)
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_ ?? "",
                    RxAlertType.Error);
            }
        }

        /// <summary>
        /// Login is allowed only when the stored TerminosAceptados flag is true. The constructor
        /// guarantees the key exists.
        /// </summary>
        private async Task<bool> ValidaTerminosYCondiciones()
        {
            // Consultamos las preferencias si están aceptados los términos y condiciones
            var terminosAceptados = Preferences.Get("TerminosAceptados", false);
            // Equivalent to returning the stored flag. The observable TerminosAceptados property
            // is not consulted.
            if (!terminosAceptados)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Replaces the root page with a new AppShell and fills it with the administrator menu, but
        /// only when PreRolLogueado is "Jefe".
        /// </summary>
        private void CrearMenuDinamicoRolJefe()
        {
            try
            {
                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    // After this assignment Shell.Current refers to the new shell, so the header
                    // and items below attach to it. Calling them before the swap would target the
                    // old page.
                    Application.Current.Windows[0].Page = new AppShell();
                    Shell.Current.FlyoutHeader = new FlyoutHeaderControl();
                    AddShellItemsOtherPlatformsAdministrador();
                }
            }
            catch (Exception ex)
            {
                // Menu-building errors show their raw message in an alert.
                RxAlertHelper.ShowAlertAsync("Error", ex.Message, RxAlertType.Error);
            }
        }

        /// <summary>
        /// Creates the tutorials entry shared by every role menu. Its title is one of the three
        /// that AplicarPlantillaMasEnRx looks for.
        /// </summary>
        private static ShellContent CrearShellContentTutoriales()
        {
            return new ShellContent
            {
                Icon = "iconyoutube.png",
                Title = AppResources.TutorialesTitulo,
                Route = "TutorialesView",
                ContentTemplate = new DataTemplate(typeof(TutorialesView))
            };
        }

        /// <summary>
        /// Creates the referrals entry with a theme-aware font icon and the MasEnRxOpcionTemplate
        /// item template. It needs Shell.Current to already be the new shell, because it reads the
        /// template from its resources.
        /// </summary>
        private static ShellContent CrearShellContentReferidos()
        {
            var tabIcon = MaterialIconHelper.Create("\uE227");
            // The icon size is 16 on Windows, 24 on Android and 22 on every other platform. Font
            // auto-scaling is turned off below so these sizes stay fixed.
            tabIcon.Size = DeviceInfo.Platform == DevicePlatform.WinUI ? 16 : DeviceInfo.Platform == DevicePlatform.Android ? 24 : 22;
            tabIcon.FontAutoScalingEnabled = false;
            // SetAppThemeColor takes the light-theme color first and the dark-theme color second,
            // both read from application resources by key.
            tabIcon.SetAppThemeColor(FontImageSource.ColorProperty,
                (Color)Application.Current.Resources["VerdeOscuroRX"],
                (Color)Application.Current.Resources["VerdeClaroRX"]);

            var item = new ShellContent
            {
                Icon = tabIcon,
                Title = AppResources.ReferidosFlyoutTitulo,
                Route = "ProgramaReferidosInicioView",
                ContentTemplate = new DataTemplate(typeof(ProgramaReferidosInicioView))
            };
            // A missing resource key makes this lookup throw, which the caller's catch reports.
            var masEnRxTemplate = (DataTemplate)Shell.Current.Resources["MasEnRxOpcionTemplate"];
            Microsoft.Maui.Controls.Shell.SetItemTemplate(item, masEnRxTemplate);
            // Applies the same template to the section that MAUI's implicit
            // ShellContent-to-ShellSection conversion yields, in addition to the content itself.
            Shell.SetItemTemplate((ShellSection)item, masEnRxTemplate);
            return item;
        }

        /// <summary>
        /// Wraps the referrals content as a top-level item through MAUI's implicit conversion and
        /// sets the option template on it.
        /// </summary>
        private static ShellItem CrearItemReferidosIOS()
        {
            var item = (ShellItem)CrearShellContentReferidos();
            Microsoft.Maui.Controls.Shell.SetItemTemplate(item, (DataTemplate)Shell.Current.Resources["MasEnRxOpcionTemplate"]);
            return item;
        }

        /// <summary>
        /// Walks every item, section and content of the current shell. It applies
        /// MasEnRxOpcionTemplate to the referrals, tutorials and community entries, matched by
        /// their localized titles.
        /// </summary>
        private static void AplicarPlantillaMasEnRx()
        {
            var masEnRxTemplate = (DataTemplate)Shell.Current.Resources["MasEnRxOpcionTemplate"];
            foreach (var shellItem in Shell.Current.Items)
            {
                foreach (var shellSection in shellItem.Items)
                {
                    foreach (var shellContent in shellSection.Items)
                    {
                        // Matching is by title text, so an entry whose title equals one of these
                        // three resource strings receives the template too.
                        if (shellContent.Title != AppResources.ReferidosFlyoutTitulo
                            && shellContent.Title != AppResources.TutorialesTitulo
                            && shellContent.Title != AppResources.ComunidadRX)
                        {
                            continue;
                        }

                        // Both the content and its section get the template, since which level is
                        // rendered in the flyout depends on how the entry was added.
                        Microsoft.Maui.Controls.Shell.SetItemTemplate(shellContent, masEnRxTemplate);
                        Shell.SetItemTemplate(shellSection, masEnRxTemplate);
                        // The item itself gets the template only when it holds exactly one section
                        // with one content. In the administrator's multi-entry FlyoutItem, only
                        // the section and content levels are changed.
                        if (shellItem.Items.Count == 1 && shellSection.Items.Count == 1)
                        {
                            Microsoft.Maui.Controls.Shell.SetItemTemplate(shellItem, masEnRxTemplate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a disabled section with one disabled content, rendered with
        /// MasEnRxFlyoutTemplate, to head the group of extra entries. Being disabled, it cannot be
        /// selected.
        /// </summary>
        private static ShellSection CrearSeccionMasEnRx()
        {
            var seccion = new ShellSection
            {
                Title = AppResources.MenuMasEnRx,
                IsEnabled = false,
                Items =
                {
                    new ShellContent { Title = AppResources.MenuMasEnRx, IsEnabled = false }
                }
            };
            Microsoft.Maui.Controls.Shell.SetItemTemplate(seccion, (DataTemplate)Shell.Current.Resources["MasEnRxFlyoutTemplate"]);
            return seccion;
        }

        /// <summary>
        /// Top-level item version of the same disabled group header, with the flyout template
        /// applied to the item.
        /// </summary>
        private static ShellItem CrearItemMasEnRxIOS()
        {
            var item = (ShellItem)CrearSeccionMasEnRx();
            item.IsEnabled = false;
            Microsoft.Maui.Controls.Shell.SetItemTemplate(item, (DataTemplate)Shell.Current.Resources["MasEnRxFlyoutTemplate"]);
            return item;
        }

        /// <summary>
        /// Builds the administrator flyout in display order: eight work screens, the group header,
        /// then referrals, tutorials and community.
        /// </summary>
        private void AddShellItemsOtherPlatformsAdministrador()
        {
            // The group header is placed directly before the three entries that
            // AplicarPlantillaMasEnRx restyles.
            var flyoutItem = new FlyoutItem
            {
                FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems, // Permite que múltiples elementos se muestren en el flyout
                Items =
                {
                    new ShellContent {  Icon="iconroute.png",   Title = AppResources.MisRutas ?? "",   ContentTemplate = new DataTemplate(typeof(ListaRutasView)) },
                    new ShellContent {  Icon="icongroups.png",Title = AppResources.MisClientes ?? "",         ContentTemplate = new DataTemplate(typeof(ListaClientesView)) },
                    new ShellContent { Icon="iconreports.png",  Title = AppResources.Reportes ?? "",          ContentTemplate = new DataTemplate(typeof(ReportesView)) },
                    new ShellContent { Icon="icontotales.png",  Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) },
                    new ShellContent { Icon="iconcobrador.png", Title = AppResources.MisCobradores ?? "", ContentTemplate = new DataTemplate(typeof(ListaCobradoresView)) },
                    new ShellContent { Icon="iconsupervisor.png", Title = AppResources.MisSupervisores ?? "", ContentTemplate = new DataTemplate(typeof(ListaSupervisoresView)) },
                    new ShellContent { Icon="iconadmincaja.png", Title = AppResources.AdministracionDeCaja ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) },
                    new ShellContent { Icon="iconsettings.png", Title = AppResources.Configuraciones ?? "", ContentTemplate = new DataTemplate(typeof(ConfiguracionView)) },
                    CrearSeccionMasEnRx(),
                    CrearShellContentReferidos(),
                    CrearShellContentTutoriales(),
                    new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) }
                }
            };
            // Adds to the shell created in CrearMenuDinamicoRolJefe. The templates are applied
            // afterwards because AplicarPlantillaMasEnRx walks the shell's current items.
            Microsoft.Maui.Controls.Shell.Current.Items.Add(flyoutItem);
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Alternative administrator menu that adds each entry as a separate top-level shell item
        /// instead of one FlyoutItem, with the same entries and order.
        /// </summary>
        private void AddShellItemsIOSAdministrador()
        {
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconroute.png",    Title = AppResources.MisRutas ?? "",   ContentTemplate = new DataTemplate(typeof(ListaRutasView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="icongroups.png", Title = AppResources.MisClientes ?? "",         ContentTemplate = new DataTemplate(typeof(ListaClientesView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconreports.png",   Title = AppResources.Reportes ?? "",          ContentTemplate = new DataTemplate(typeof(ReportesView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="icontotales.png",   Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconcobrador.png", Title = AppResources.MisCobradores ?? "", ContentTemplate = new DataTemplate(typeof(ListaCobradoresView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconsupervisor.png", Title = AppResources.MisSupervisores ?? "", ContentTemplate = new DataTemplate(typeof(ListaSupervisoresView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconadmincaja.png", Title = AppResources.AdministracionDeCaja ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconsettings.png", Title = AppResources.Configuraciones ?? "", ContentTemplate = new DataTemplate(typeof(ConfiguracionView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearItemMasEnRxIOS());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearItemReferidosIOS());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearShellContentTutoriales());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) });
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Replaces the root page with a new AppShell and the agent menu, but only when
        /// PreRolLogueado is "Cobrador".
        /// </summary>
        private void CrearMenuDinamicoRolCobrador()
        {
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
            {
                App.Current.Windows[0].Page = new AppShell();
                Shell.Current.FlyoutHeader = new FlyoutHeaderControl();
                AddShellItemsOtherPlatformsAgenteDeCobro();
            }
        }

        /// <summary>
        /// Agent flyout: reports, cash close, a cash-close history that reuses
        /// AdministracionDeCajaView under another title, and settings, followed by the same group
        /// header, tutorials and community. There is no referrals entry.
        /// </summary>
        private void AddShellItemsOtherPlatformsAgenteDeCobro()
        {
            var flyoutItem = new FlyoutItem
            {
                FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems, // Permite que múltiples elementos se muestren en el flyout
                Items =
                {
                    new ShellContent { Icon="iconreports.png",  Title = AppResources.Reportes ?? "",          ContentTemplate = new DataTemplate(typeof(ReportesView)) },
                    new ShellContent { Icon="icontotales.png",  Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) },
                    new ShellContent { Icon="iconcierrecajacob.png", Title = AppResources.HISTORIAL_DE_CIERRES_DE_CAJA ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) },
                    new ShellContent { Icon="iconsettings.png", Title = AppResources.Configuraciones ?? "", ContentTemplate = new DataTemplate(typeof(ConfiguracionView)) },
                    CrearSeccionMasEnRx(),
                    CrearShellContentTutoriales(),
                    new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) }
                }
            };
            Microsoft.Maui.Controls.Shell.Current.Items.Add(flyoutItem);
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Top-level item version of the agent menu, with the same entries in the same order.
        /// </summary>
        private void AddShellItemsIOSAgenteDeCobro()
        {
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconreports.png",   Title = AppResources.Reportes ?? "",   ContentTemplate = new DataTemplate(typeof(ReportesView)) });

            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="icontotales.png",   Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconcierrecajacob.png", Title = AppResources.HISTORIAL_DE_CIERRES_DE_CAJA ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconsettings.png", Title = AppResources.Configuraciones ?? "", ContentTemplate = new DataTemplate(typeof(ConfiguracionView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearItemMasEnRxIOS());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearShellContentTutoriales());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) });
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Replaces the root page with the supervisor menu, guarded by the selected Rol rather than
        /// by a stored preference.
        /// </summary>
        private void CrearMenuDinamicoRolSupervisor()
        {
            if (Rol == "Supervisor")
            {
                App.Current.Windows[0].Page = new AppShell();
                Shell.Current.FlyoutHeader = new FlyoutHeaderControl();
                AddShellItemsOtherPlatformsSupervisor();
            }
        }

        /// <summary>
        /// Supervisor flyout: reports, cash close and cash administration, then the group header,
        /// tutorials and community. There are no settings or referrals entries.
        /// </summary>
        private void AddShellItemsOtherPlatformsSupervisor()
        {
            var flyoutItem = new FlyoutItem
            {
                FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems, // Permite que múltiples elementos se muestren en el flyout
                Items =
                {
                    new ShellContent { Icon="iconreports.png",  Title = AppResources.Reportes ?? "",          ContentTemplate = new DataTemplate(typeof(ReportesView)) },
                    new ShellContent { Icon="icontotales.png",  Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) },
                    new ShellContent { Icon="iconadmincaja.png", Title = AppResources.AdministracionDeCaja ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) },
                    CrearSeccionMasEnRx(),
                    CrearShellContentTutoriales(),
                    new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) }
                }
            };
            Microsoft.Maui.Controls.Shell.Current.Items.Add(flyoutItem);
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Top-level item version of the supervisor menu, with the same three work screens and
        /// extras.
        /// </summary>
        private void AddShellItemsIOSSupervisor()
        {
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconreports.png",   Title = AppResources.Reportes ?? "",          ContentTemplate = new DataTemplate(typeof(ReportesView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="icontotales.png",   Title = AppResources.CierreDeCaja ?? "",                ContentTemplate = new DataTemplate(typeof(CierreCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconcierrecajacob.png", Title = AppResources.AdministracionDeCaja ?? "", ContentTemplate = new DataTemplate(typeof(AdministracionDeCajaView)) });
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearItemMasEnRxIOS());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(CrearShellContentTutoriales());
            Microsoft.Maui.Controls.Shell.Current.Items.Add(new ShellContent { Icon="iconadmincaja.png", Title = AppResources.ComunidadRX ?? "", ContentTemplate = new DataTemplate(typeof(ComunidadRXView)) });
            AplicarPlantillaMasEnRx();
        }

        /// <summary>
        /// Returns false with an update alert when the installed build number is below the cached
        /// server build code. Example: build "41" against 42 returns false.
        /// </summary>
        private async Task<bool> ValidarVersionCode()
        {
            // Both sides go through Convert.ToInt32, so a non-numeric build string throws to the
            // caller.
            if (Convert.ToInt32(VersionTracking.CurrentBuild) < Convert.ToInt32(Preferences.Get("PreVersionCodeActual", 0)))
            {
                await RxAlertHelper.ShowAlertAsync("Actualización Disponible", "Para poder ingresar a la aplicación debes actualizar a la versión más reciente." + "\n\n" + "Si tienes dudas o inquietudes, puedes escribirnos a nuestro whatsapp de soporte, oprimiendo el icono de acceso directo que se encuentra ubicado en la parte inferior de esta pantalla", RxAlertType.Info);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the last cash entry for the session and records its date when it is a closing.
        /// Administrators and supervisors are looked up by user code, everyone else by agent id.
        /// </summary>
        private async Task ObtenerUltimoCierreDeCaja()
        {
            try
            {
                BaseResponse<BaseModel?> tr;
                // Depends on PreRolLogueado, which Login writes before calling this helper.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    tr = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(Preferences.Get("PreCodUsuarioLogueado", ""));
                }
                else
                {
                    tr = await _baseService.ObtenerUltimaBasePorIdCobrador(Preferences.Get("PreIdCobradorLogueado", 0));
                }
                // A failed lookup keeps any previously stored closing date.
                if (!tr.Success)
                {
                    return;
                }
                var oBase = tr.Data;
                if(oBase != null)
                {
                    // Only entries of type "CIERRE" update the stored date. Any other type leaves
                    // the previous value in place.
                    if (oBase.TipoBase == "CIERRE")
                    {
                        Preferences.Set("PreFechaUltimoCierreDeCaja", oBase.FechaBase);
                    }
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Fetches the company profile for the session's owner code and caches its display fields
        /// in Preferences. On failure it resets them to empty or default values.
        /// </summary>
        private async Task ObtenerDatosDeEmpresa()
        {
            try
            {
                var codUser = string.Empty;
                // Administrators and supervisors use PreCodUsuarioLogueado, which for supervisors
                // holds the boss code. Agents use PreCodigoJefe.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                }
                else
                {
                    codUser = Preferences.Get("PreCodigoJefe", "");
                }

                var empresa = new EmpresaModel
                {
                    CodigoUsuarioCreador = codUser
                };

                var response = await _empresaService.ObtenerMiEmpresa(empresa);

                // On success, a null Data would throw into the catch below, leaving the
                // preferences partly written.
                if (response.Success)
                {
                    var oDatosEmpresa = response.Data;
                    Microsoft.Maui.Storage.Preferences.Set("PreNombreEmpresa", oDatosEmpresa.NombreEmpresa ?? string.Empty);
                    Microsoft.Maui.Storage.Preferences.Set("PreDireccionEmpresa", oDatosEmpresa.DireccionEmpresa ?? string.Empty);
                    Microsoft.Maui.Storage.Preferences.Set("PreTelefonoEmpresa", oDatosEmpresa.TelefonoEmpresa ?? string.Empty);
                    // Any value other than "Y", including null, is stored as "N".
                    Microsoft.Maui.Storage.Preferences.Set("PreMostrarEmpresaEnEstadoCuenta",
                        oDatosEmpresa.MostrarEmpresaEnEstadoCuenta == "Y" ? "Y" : "N");
                    // A blank logo removes the key instead of storing an empty path.
                    if (!string.IsNullOrWhiteSpace(oDatosEmpresa.LogoEmpresa))
                    {
                        Microsoft.Maui.Storage.Preferences.Set("PreRutaLogoEmpresaEstadoCuenta", oDatosEmpresa.LogoEmpresa);
                    }
                    else
                    {
                        Microsoft.Maui.Storage.Preferences.Remove("PreRutaLogoEmpresaEstadoCuenta");
                    }
                    // A blank header color falls back to a fixed hex color.
                    if (!string.IsNullOrWhiteSpace(oDatosEmpresa.ColorEncabezadoEstadoCuenta))
                    {
                        Microsoft.Maui.Storage.Preferences.Set("PreColorEncabezadoEstadoCuenta", oDatosEmpresa.ColorEncabezadoEstadoCuenta);
                    }
                    else
                    {
                        Microsoft.Maui.Storage.Preferences.Set("PreColorEncabezadoEstadoCuenta", "#0A8754");
                    }
                }
                else
                {
                    // A failed lookup clears every cached company field, so values from an earlier
                    // session are not shown for this one.
                    Microsoft.Maui.Storage.Preferences.Set("PreNombreEmpresa", string.Empty);
                    Microsoft.Maui.Storage.Preferences.Set("PreDireccionEmpresa", string.Empty);
                    Microsoft.Maui.Storage.Preferences.Set("PreTelefonoEmpresa", string.Empty);
                    Microsoft.Maui.Storage.Preferences.Set("PreMostrarEmpresaEnEstadoCuenta", "N");
                    Microsoft.Maui.Storage.Preferences.Remove("PreRutaLogoEmpresaEstadoCuenta");
                    Microsoft.Maui.Storage.Preferences.Set("PreColorEncabezadoEstadoCuenta", "#0A8754");
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Reads the late-payment interest for the session's owner and caches it as text. If the
        /// server has no configuration, it creates one with 0.
        /// </summary>
        private async Task ObtenerInteresPorAtraso()
        {
            try
            {
                string codUser = string.Empty;
                // The owner code is chosen by the same role rule as in ObtenerDatosDeEmpresa.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                }
                else
                {
                    codUser = Preferences.Get("PreCodigoJefe", "");
                }

                #region Obteniendo Configuración General
                var configuracionGeneral = new ConfiguracionGeneralModel
                {
                    CodigoUsuarioCreador = codUser
                };

                var response = await _configuracionGeneralService.ObtenerConfiguracionGeneral(configuracionGeneral);

                #region Configuración General
                // Any unsuccessful response, not only a missing record, triggers creation of a
                // configuration with InteresPorAtraso 0.
                if (!response.Success)
                {
                    // Crear configuración si no existe
                    configuracionGeneral.InteresPorAtraso = 0;
                    configuracionGeneral.CodigoUsuarioCreador = codUser;
                    configuracionGeneral.FechaCreacion = DateTime.Now;

                    // The create result is not checked, and the preference below is written either
                    // way.
                    await _configuracionGeneralService.CrearConfiguracionGeneral(configuracionGeneral);

                    // Stored as text, as the success path and every reader keep it.
                    Preferences.Set("PrePorcentajeInteresPorAtraso", "0");
                }
                else
                {
                    # region Consultar Configuración General
                    // A successful response without data leaves any previously stored value
                    // unchanged.
                    if (response.Data != null)
                    {
                        // The value is converted with the current culture's formatting. For
                        // example, a decimal value may be written with a comma separator in some
                        // cultures.
                        Preferences.Set("PrePorcentajeInteresPorAtraso", response.Data.InteresPorAtraso.ToString());
                    }
                    #endregion
                }
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
    }
}
