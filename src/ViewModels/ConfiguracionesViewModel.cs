/*
 * Backs a settings screen. ComandoInicial loads the current user's start-up configuration from
 * ConfigInicialService and turns each flag into a toggle; it reads the late-payment interest
 * percentage from device preferences instead. ActualizarOpcionesDeUsuario turns the toggles back
 * into "Y"/"N" flags and sends them. It then clears preferences except a few kept keys and swaps
 * the window's page for the login view, so the user must sign in again.
 * ActualizarOpcionesGenerales saves only the interest percentage and copies it into preferences.
 * The idConfiguracion field links loading and saving, so ComandoInicial must succeed before a
 * user-option save sends a real record id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using Microsoft.Maui.ApplicationModel;

namespace JALRONO.ViewModels;

public partial class ConfiguracionesViewModel : BaseViewModel
{
    /// <summary>
    /// Starts true and is switched off only in ComandoInicial, when the stored role is anything
    /// other than "Jefe".
    /// </summary>
    [ObservableProperty]
    private bool isVisibleOpcionesGenerales = true;
    /// <summary>
    /// Each toggle mirrors one flag of ConfigInicialModel. ComandoInicial fills it from the
    /// response, and ActualizarOpcionesDeUsuario writes it back as "Y" or "N".
    /// </summary>
    [ObservableProperty]
    private bool isToggleMostrarClientesQuePaganHoy;
    [ObservableProperty]
    private bool isToggleOcultarClientesCuandoRealizaPago;
    [ObservableProperty]
    private bool isToggleOcultarClientesSinSaldo;
    [ObservableProperty]
    private bool isToggleOmitirSabadosPagoDiario;
    [ObservableProperty]
    private bool isToggleOmitirDomingosPagoDiario;
    [ObservableProperty]
    private bool isToggleIncluirEmpresaEnTiquet;
    /// <summary>
    /// Loaded from the configuration response. A blank value is swapped for a placeholder text when
    /// the user options are saved.
    /// </summary>
    [ObservableProperty]
    private string nombreImpresora;
    /// <summary>
    /// Kept as text so the entry can bind to it. It is converted to a decimal only in
    /// ActualizarOpcionesGenerales.
    /// </summary>
    [ObservableProperty]
    private string interesPorAtraso;
    [ObservableProperty]
    private bool isVisibleImpresoras;
    /// <summary>
    /// Getter-only, so bindings keep the same collection instance. ObtenerDispositivosBluetooth
    /// fills it with device names.
    /// </summary>
    public ObservableCollection<string> ListaDispositivosBluetooth { get; } = [];
    /// <summary>
    /// Help texts come from resources and fall back to an empty string when the resource lookup
    /// returns null.
    /// </summary>
    [ObservableProperty]
    private string msgMostrarClientesQuePaganHoy = AppResources.Si_activas_esta_opción__en_la_lista_de_clientes_solamente_se_mostrarán_aquellos_que_tienen_fecha_de_pago_el_día_de_hoy_ ?? "";
    [ObservableProperty]
    private string msgOcultarClientesCuandoRealizaPago = AppResources.Si_activas_esta_opción__el_cliente_al_que_se_le_realice_un_abono_se_ocultará_de_la_lista__Al_siguiente_día_volverá_a_mostrarse_ ?? "";
    [ObservableProperty]
    private string msgOcultarClientesSinSaldo = AppResources.Si_activas_esta_opción__los_clientes_que_no_deben_dinero_o_no_tienen_créditos_activos_no_se_mostrarán_en_la_lista_ ?? "";
    [ObservableProperty]
    private string msgOmitirSabadosPagoDiario = AppResources.Si_activas_esta_opción__cuando_se_crea_un_crédito_de_cobro_diario__no_se_creará_fecha_de_pago_para_los_días_sábados_ ?? "";
    [ObservableProperty]
    private string msgOmitirDomingosPagoDiario = AppResources.Si_activas_esta_opción__cuando_se_crea_un_crédito_de_cobro_diario__no_se_creará_fecha_de_pago_para_los_días_domingos__Esta_opción_viene_activada_por_defecto_ ?? "";
    [ObservableProperty]
    private string msgIncluirEmpresaEnEstadoCuenta = AppResources.Si_activas_esta_opción__los_datos_de_tu_empresa_que_tengas_configurados_en_el_módulo_de__Datos_de_mi_empresa__se_mostraránen_el_encabezado_del_estado_de_cuenta_cuando_lo_imprimas_en_ticket_o_lo_envíes_al_cliente_por_whatsapp_ ?? "";

    private readonly ConfigInicialService _configInicialService;
    private readonly ConfiguracionGeneralService _configGeneralService;

    /// <summary>
    /// Id of the loaded configuration record. It stays 0 until ComandoInicial gets data, and
    /// ActualizarOpcionesDeUsuario sends it as IdConfigInicial.
    /// </summary>
    private int idConfiguracion;

    public ConfiguracionesViewModel(ConfigInicialService configInicialService, ConfiguracionGeneralService configuracionGeneralService)
    {
        _configInicialService = configInicialService;
        _configGeneralService = configuracionGeneralService;
    }

    /// <summary>
    /// Builds the request from the stored role, fetches the configuration and copies it into the
    /// bindable properties. It stops with a warning on a failed or empty response.
    /// </summary>
    [RelayCommand]   
    private async Task ComandoInicial()
    {
        try
        {
            Title = AppResources.ImpresoraTermica ?? "";
            string codigoCreador = string.Empty;
            // Stays 0 for a boss. For a collector it is read from preferences, with -1 when the
            // key is missing.
            int idCobrador = 0;

            // si es jefe, pasamos codigo de usuario logueado
            if (Preferences.Get("PreRolLogueado", "") == "Jefe")
            {
                codigoCreador = Preferences.Get("PreCodUsuarioLogueado", "");
            }
            // si es un cobrador, le pasamos el código del jefe del usuario que está logueado y el id del cobrador
            else
            {         
                // el código del jefe siempre se guarda en preferences al momento de iniciar sesión
                codigoCreador = Preferences.Get("PreCodigoJefe", "");
                idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
                IsVisibleOpcionesGenerales = false; // ocultamos el botón guardar cuando es un cobrador
            }

            // The request carries either the boss's own code with collector id 0, or the boss's
            // code plus the collector's id.
            ConfigInicialModel configInicial = new()
            {
                CodigoUsuarioCreador = codigoCreador,
                IdCobrador = idCobrador
            };

            var response = await _configInicialService.ObtenerMiConfigInicial(configInicial);

            // A failed response leaves every toggle and idConfiguracion at their previous values.
            if (!response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, response.Message ?? "No se pudo obtener la configuración.", RxAlertType.Warning);
                return;
            }

            ConfigInicialModel data = response.Data;

            if (data == null)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, "No se recibió la configuración inicial.", RxAlertType.Warning);
                return;
            }

            // Guardamos el Id de la configuración
            idConfiguracion = data.IdConfigInicial;

            // Cargamos los datos en las variables
            IsToggleMostrarClientesQuePaganHoy = data.VerSoloClientesPaganHoy == "N" ? false : true;
            IsToggleOcultarClientesCuandoRealizaPago = data.OcultarClientesPago == "N" ? false : true;
            IsToggleOcultarClientesSinSaldo = data.OcultarClientesSinSaldo == "N" ? false : true;
            IsToggleOmitirSabadosPagoDiario = data.OmitirSabados == "N" ? false : true;
            IsToggleOmitirDomingosPagoDiario = data.OmitirDomingos == "N" ? false : true;
            IsToggleIncluirEmpresaEnTiquet = data.MostrarEmpresaEnTicket == "N" ? false : true;
            NombreImpresora = data.NombreImpresora;
            // Read from local preferences, which ActualizarOpcionesGenerales updates after a
            // successful save, not from the response.
            InteresPorAtraso = Preferences.Get("PrePorcentajeInteresPorAtraso", "");
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Asks for confirmation, saves the toggles, then resets local state and returns to the login
    /// screen. Nothing is reset if the user declines or the save fails.
    /// </summary>
    [RelayCommand]
    private async Task ActualizarOpcionesDeUsuario()
    {
        try
        {
            // Declining returns before anything is sent or cleared.
            bool acepta = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", "Se cerrará la sesión y deberás volver a ingresar para que la aplicación tome los cambios realizados.\n\n¿Realmente deseas guardar los cambios realizados?", AppResources.Si ?? "", AppResources.No ?? "");

            if (!acepta)
                return;

            // The toggles map back to "Y"/"N", the reverse of the load in ComandoInicial.
            var miNuevaConfiguracion = new ConfigInicialModel
            {
                IdConfigInicial = idConfiguracion,
                VerSoloClientesPaganHoy = IsToggleMostrarClientesQuePaganHoy ? "Y" : "N",
                OcultarClientesPago = IsToggleOcultarClientesCuandoRealizaPago ? "Y" : "N",
                OcultarClientesSinSaldo = IsToggleOcultarClientesSinSaldo ? "Y" : "N",
                OmitirSabados = IsToggleOmitirSabadosPagoDiario ? "Y" : "N",
                OmitirDomingos = IsToggleOmitirDomingosPagoDiario ? "Y" : "N",
                MostrarEmpresaEnTicket = IsToggleIncluirEmpresaEnTiquet ? "Y" : "N",
                ImprimirEstadoCuenta = "N",
                NombreImpresora = string.IsNullOrWhiteSpace(NombreImpresora) ? AppResources.Seleccione_una_impresora___ : NombreImpresora
            };

            // The service response decides whether the local reset below happens; on failure the
            // method returns and the user stays signed in.
            var response = await _configInicialService.ActualizarConfigInicial(miNuevaConfiguracion);

            if (!response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, response.Message ?? "No se pudo guardar la configuración.", RxAlertType.Warning);
                return;
            }

            // Actualizamos preferences de impresión
            Preferences.Set("PreHabilitaImpresionEstadoCuenta", miNuevaConfiguracion.ImprimirEstadoCuenta);
            Preferences.Set("PreNombreImpresora", miNuevaConfiguracion.NombreImpresora);

            await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", response.Message, RxAlertType.Success);

            // Guardamos términos y condiciones y decidimos si también vamos a guardar las credenciales para el inicio de sesión
            bool terminosAceptados = Preferences.Get("TerminosAceptados", false);
            bool recordarCredenciales = Preferences.Get("PreRecordarCredenciales", false);
            string username = Preferences.Get("PreCredencialUsuario", "");
            string rol = Preferences.Get("PreCredencialRol", "");
            string claveRecordada = Preferences.Get("PreCredencialClave", "");

            // MANTENER este valor pero SIN sobreescribir las opciones de usuario,
            // porque pertenece a la configuración general
            string modalidadInteresCreditoNuevo =
                Preferences.Get("PreModalidadInteresCreditoNuevo", "total");

            // Guardamos credenciales si el usuario quiere recordar su sesión
            if (recordarCredenciales && !string.IsNullOrEmpty(claveRecordada))
            {
                // Writing to secure storage can throw on some devices. The catch removes the key
                // so no partial value is left behind.
                try
                {
                    await SecureStorage.Default.SetAsync("PreCredencialClave", claveRecordada);
                }
                catch
                {
                    // Si falla, eliminamos la clave para evitar inconsistencias
                    SecureStorage.Default.Remove("PreCredencialClave");
                }
            }

            // Borramos las opciones de usuario
            Preferences.Clear();

            // Restauramos lo que debe conservarse
            Preferences.Set("TerminosAceptados", terminosAceptados);
            // Only these five keys survive the clear; every other preference, such as the interest
            // percentage and the logged-in user data, is gone until the next login sets it again.
            Preferences.Set("PreRecordarCredenciales", recordarCredenciales);
            Preferences.Set("PreCredencialUsuario", username);
            Preferences.Set("PreCredencialRol", rol);
            Preferences.Set("PreModalidadInteresCreditoNuevo", modalidadInteresCreditoNuevo);

            // Si el usuario no quiere guardar la clave, nos aseguramos que no quede guardada
            if (!recordarCredenciales)
            {
                SecureStorage.Default.Remove("PreCredencialClave");
            }

            // Borramos la contraseña del jefe guardada en caso de que sea un cobrador
            SecureStorage.Default.Remove("PrePasswordJefeLogueado");

            // Replacing the first window's root page discards the current navigation stack, so the
            // user must sign in again and the app reloads the new configuration.
            Application.Current.Windows[0].Page = new NavigationPage(new Views.LoginView(new LoginViewModel()));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Saves the late-payment interest percentage for the logged-in user's code and mirrors it in
    /// preferences after success.
    /// </summary>
    [RelayCommand]
    private async Task ActualizarOpcionesGenerales()
    {
        try
        {
            // Only an empty value is rejected here. Whitespace or non-numeric text makes
            // Convert.ToDecimal throw, and the catch below shows that as an error.
            if (string.IsNullOrEmpty(InteresPorAtraso))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Debes_ingresar_el_porcentaje_de_interés_de_mora ?? "", RxAlertType.Success);
                return;
            }

            // Convert.ToDecimal parses with the current culture, so the decimal separator the user
            // types must match the device language.
            var configuracionGeneral = new ConfiguracionGeneralModel()
            {
                InteresPorAtraso = Convert.ToDecimal(InteresPorAtraso),
                CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", "")
            };

            var response = await _configGeneralService.ActualizarConfiguracionGeneral(configuracionGeneral);

            if (!response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, response.Message ?? "No se pudo guardar la configuración.", RxAlertType.Warning);
                return;
            }

            // Stored from the parsed decimal, so input "05" is saved as "5".
            Preferences.Set("PrePorcentajeInteresPorAtraso", configuracionGeneral.InteresPorAtraso.ToString());

            await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", response.Message, RxAlertType.Success);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Asks for Bluetooth permission, then loads the paired device names once. Later calls leave an
    /// already filled list unchanged.
    /// </summary>
    [RelayCommand]
    private async Task ObtenerDispositivosBluetooth()
    {
        try
        {
            // RequestAsync prompts the user only if permission has not already been decided.
            var bluetoothPermissionStatus = await Permissions.RequestAsync<Permissions.Bluetooth>();

            if (bluetoothPermissionStatus != PermissionStatus.Granted)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", AppResources.El_usuario_denegó_el_permiso_para_las_operaciones_Bluetooth ?? "", RxAlertType.Success);
                return;
            }

            // The list is loaded only while it is empty, so repeated taps do not add duplicate
            // names.
            if (!ListaDispositivosBluetooth.Any())
            {
                ListaDispositivosBluetooth.Clear();

                var miServicioBluetooth = DependencyService.Get<JALRONO.Interfaces.IBlueToothService>();

                // When ValidarBluetooth returns false the method ends quietly, with no alert and
                // an empty list.
                if (miServicioBluetooth.ValidarBluetooth())
                {
                    var lista = miServicioBluetooth.GetDeviceList();

                    // An empty result shows a hint about pairing the printer first.
                    if (lista.Any())
                    {
                        foreach (var dispositivo in lista)
                        {
                            ListaDispositivosBluetooth.Add(dispositivo);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Es_posible_que_no_tengas_impresoras_configuradas_por_bluetooth__Primero_debes_emparejar_la_impresora_con_tu_dispositivo_para_que_se_muestre_en_esta_lista_ ?? "", RxAlertType.Success);
                    }
                } // end if bluetooth habilitado
            } // end if lista vacia
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Shows the given text in an information alert, for example one of the msg help texts above.
    /// </summary>
    [RelayCommand]
    private async Task MostrarInformacion(string mensaje)
    {
        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
    }
}
