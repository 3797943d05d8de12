/*
 * Drives a client list screen built on CommunityToolkit.Mvvm and .NET MAUI. It fills ListaClientes
 * either for one route received through the miRuta Shell query or for the whole account code,
 * narrowed by persisted filter flags or by a debounced text search. Relay commands act on single
 * clients for navigation, calls, GPS capture, photos, drag-and-drop ordering, quick payments,
 * WhatsApp statements and deletion, mostly after checking the logged-in role in Preferences.
 * Messenger handlers registered in the constructor patch or remove list items when client, payment
 * or deletion messages arrive. CalcularValores fills shared fields that both statement senders
 * read, so it must run first.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Geolocation = Microsoft.Maui.Devices.Sensors.Geolocation;
using Location = Microsoft.Maui.Devices.Sensors.Location;
using MemoryStream = System.IO.MemoryStream;
using OpenFileRequest = Microsoft.Maui.ApplicationModel.OpenFileRequest;
using Path = System.IO.Path;
using PhoneDialer = Microsoft.Maui.ApplicationModel.Communication.PhoneDialer;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(Ruta), "miRuta")]
public partial class ListaClientesViewModel : BaseViewModel
{
    // ═══════════════════════════════════════════════════
    // EVENTO PARA SCROLL
    // ═══════════════════════════════════════════════════
    public event EventHandler<int>? ScrollToRequested;

    // Variables de Anuncio Inter
    string INTERSTITIALID_ANDROID = "ADMOB_INTERSTITIAL_ID_ANDROID";
    string INTERSITIALID_IOS = ""; // Aun no se ha creado el anuncio para ios

    #region Propiedades

    /// <summary>
    /// Set by Shell from the miRuta query parameter. When null, loaders and search work on every
    /// client of the account code. When set, ObtenerClientesPorRuta and Filtrar restrict results to
    /// its IdRuta, and ComandoInicial builds the title from its NombreRuta.
    /// </summary>
    [ObservableProperty] private RutaModel ruta;

    /// <summary>
    /// The one collection that the screen's commands read and change. Every loader clears and
    /// refills it, Filtrar replaces its contents, and the message handlers patch or remove its
    /// items. Indexes into it drive drag-and-drop and IndiceScroll.
    /// </summary>
    public ObservableCollection<ClienteModel> ListaClientes { get; set; } = new();

    public ObservableCollection<ClienteModel> ListaClientesFiltrados { get; } = new();

    public ObservableCollection<ClienteModel> ListaClientesAuxiliar { get; } = new();

    // ListaDragDrop
    public ObservableCollection<ClienteModel> ListaClientesDragDrop { get; set; } = new();

    /// <summary>
    /// Search text read by Filtrar. It is trimmed there, and fewer than two characters after
    /// trimming leave the list as it is.
    /// </summary>
    [ObservableProperty] private string textoFiltro;

    /// <summary>
    /// True when no specific filter applies. After ValidarEstadoFiltros runs, it always equals the
    /// negation of the other three flags combined. The loaders never read it and branch only on the
    /// three specific flags.
    /// </summary>
    [ObservableProperty] private bool filtroTodos = true;

    /// <summary>
    /// When true, loaders take their source from ObtenerClientesQuePaganHoy instead of the full
    /// route or account list.
    /// </summary>
    [ObservableProperty] private bool filtroPaganHoy;

    /// <summary>
    /// When true, loaders drop every client whose id appears in ObtenerClientesConPagosHoy.
    /// OnMessagePagoRealizadoReceived also removes a client from the list as soon as a payment for
    /// it is reported.
    /// </summary>
    [ObservableProperty] private bool filtroOcultarPagadosHoy;

    /// <summary>
    /// Applied last in every loader branch: only clients with Saldo greater than zero are kept, so
    /// a client with a zero or negative balance is hidden.
    /// </summary>
    [ObservableProperty] private bool filtroOcultarSinSaldo;

    // variable usada para detener el llamado a la funcion de filtrado desde TextChanged
    private CancellationTokenSource? _debounceCts;

    /// <summary>
    /// Account code passed to the loader services. ObtenerConfigInicial sets it to the boss code
    /// for a Cobrador and to the user's own code for every other role. It stays empty until that
    /// method has run once.
    /// </summary>
    private string codUser = string.Empty;
    /// <summary>
    /// Only assigned for the Cobrador role, and set to -1 when that preference is missing. For
    /// other roles it keeps whatever it held, which is 0 on a fresh instance.
    /// </summary>
    private int idCobrador;

    // PROPIEDADES ADD
    ClienteModel clienteDrag;
    /// <summary>
    /// Drop target recorded by Drop. The reorder itself uses indexDrop rather than this reference.
    /// </summary>
    ClienteModel clienteDrop;

    /// <summary>
    /// Position of the dragged client in ListaClientes when Drag fired, or -1 if it was not in the
    /// list. ActualizarPosicionCliente removes the item at this index.
    /// </summary>
    int indexDrag;
    /// <summary>
    /// Position of the drop target, taken before any move. The dragged item is inserted here after
    /// its removal. Dropping onto a later item therefore leaves the target one place earlier, and
    /// dropping onto an earlier item leaves it one place later.
    /// </summary>
    int indexDrop;

    /// <summary>
    /// Current client shared across commands; several commands set it before their first await.
    /// ActualizarSaldoEnClientePorPagoRapido and CrearPago read it, so it must point at the paid
    /// client before a quick payment is saved.
    /// </summary>
    [ObservableProperty] private ClienteModel clienteSeleccionado;

    /// <summary>
    /// Client whose name and phone number the two WhatsApp statement senders read. OpenWhatsapp and
    /// FastPay set it before calling them.
    /// </summary>
    ClienteModel clienteAuxiliar;

    [ObservableProperty] private int totalClientes;

    /// <summary>
    /// Raised only around the balance refresh in RefreshSaldosClientes.
    /// </summary>
    [ObservableProperty] private bool isRefreshing;

    /// <summary>
    /// Preference keys under which the four filter flags survive app restarts.
    /// GuardarFiltrosEnPreferencias writes all four and CargarFiltrosDesdePreferencias reads all
    /// four.
    /// </summary>
    private const string PreFiltroTodosClientes = "PreFiltroTodosClientes";
    private const string PreFiltroPaganHoyClientes = "PreFiltroPaganHoyClientes";
    private const string PreFiltroOcultarPagadosHoyClientes = "PreFiltroOcultarPagadosHoyClientes";
    private const string PreFiltroSinSaldoClientes = "PreFiltroSinSaldoClientes";

    /// <summary>
    /// True only while SeleccionarFiltro clears TextoFiltro. Filtrar returns at once while it is
    /// set, so clearing the search for a filter change does not start a second reload.
    /// </summary>
    private bool _limpiandoBusqueda;

    /// <summary>
    /// Index of the client last opened through IrAOpcionesDeCliente, used to restore the scroll
    /// position. -1 means there is no position to restore, and it is the value LimpiarIndiceScroll
    /// writes back.
    /// </summary>
    [ObservableProperty] private int indiceScroll = -1;
    #endregion

    // Services
    ClienteService _clienteService;
    ConfigInicialService _configInicialService;
    PrestamoService _prestamoService;
    PagoService _pagoService;
    FechasPagoService _fechasPagoService;

    /// <summary>
    /// Stores the injected services, forces the first load and restores the filter flags. It then
    /// subscribes to three messenger messages that keep ListaClientes in step with edits made on
    /// other screens.
    /// </summary>
    public ListaClientesViewModel(
        ClienteService clienteService,
        ConfigInicialService configInicialService,
        PrestamoService prestamoService,
        PagoService pagoService,
        FechasPagoService fechasPagoService
    )
    {
        // Services
        _clienteService = clienteService;
        _configInicialService = configInicialService;
        _prestamoService = prestamoService;
        _pagoService = pagoService;
        _fechasPagoService = fechasPagoService;

        // ComandoInicial loads clients only while this flag is true and clears it afterwards.
        // Setting it here makes the first appearance of a new instance always load.
        Preferences.Set("PreRefrescarListaClientes", true);

        // Restoring and normalising the flags before any load means the first query already uses
        // the user's last filter choice.
        CargarFiltrosDesdePreferencias();

        // The default WeakReferenceMessenger keeps only a weak reference to this recipient, so the
        // registration does not by itself keep the view model alive.
        WeakReferenceMessenger.Default.Register<SendClienteMessage>(this, (r, m) =>
        {
            // The returned task is discarded. The handler has no awaits, so its list update
            // completes before this lambda returns.
            OnMessageClienteReceived(m.Value);
        });

        // Removes the paid client when the hide-paid filter is active.
        WeakReferenceMessenger.Default.Register<SendPagoRealizadoMessage>(this, (r, m) =>
        {
            OnMessagePagoRealizadoReceived(m.Value);
        });

        // EliminarCliente sends this same message after a deletion, so this instance also drops a
        // client it deleted itself.
        WeakReferenceMessenger.Default.Register<SendClienteEliminadoMessage>(this, (r, m) =>
        {
            OnMessageClienteEliminadoReceived(m.Value);
        });
    }

    #region Comandos
    [RelayCommand]
    async Task SeleccionarFiltro(string filtro)
    {
        try
        {
            // Clearing the text raises property-change notifications. The guard makes Filtrar
            // return immediately if it runs in response, so only the reload below fetches data.
            _limpiandoBusqueda = true;
            TextoFiltro = string.Empty;
            _limpiandoBusqueda = false;

            switch (filtro)
            {
                case "Todos":
                    FiltroTodos = true;
                    FiltroPaganHoy = false;
                    FiltroOcultarPagadosHoy = false;
                    FiltroOcultarSinSaldo = false;
                    break;

                case "PaganHoy":
                    FiltroPaganHoy = !FiltroPaganHoy;
                    break;

                case "OcultarPagados":
                    FiltroOcultarPagadosHoy = !FiltroOcultarPagadosHoy;
                    break;

                case "OcultarSinSaldo":
                    FiltroOcultarSinSaldo = !FiltroOcultarSinSaldo;
                    break;
            }

            ValidarEstadoFiltros();
            GuardarFiltrosEnPreferencias();

            // The reload always starts from the service, not from the current list, because the
            // flags decide which service calls are made.
            if (Ruta != null)
            {
                await ObtenerClientesPorRuta();
            }
            else
            {
                await ObtenerClientes();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Runs when the screen appears: it resolves the account code, sets the title and loads the
    /// list. The load happens only when PreRefrescarListaClientes asks for it, so coming back from
    /// a detail screen keeps the current list and its scroll position.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        if(MostrarPublicidad)
        {
            ActualizarPublicidad();
        }
        #region Bloque try-finally
        try
        {
            // Must come before any load because the loaders pass codUser to the services.
            await ObtenerConfigInicial();

            string rol = Preferences.Get(nameof(AppPreferences.PreRolLogueado), "");

            // si llega la ruta desde la vista quiere decir que la solicito desde el listado de rutas
            if (Ruta != null)
            {
                Title = AppResources.Clientes_en + " " + Ruta.NombreRuta;

                if (Preferences.Get(nameof(AppPreferences.PreRefrescarListaClientes), false))
                {
                    await ObtenerClientesPorRuta();
                    // Cleared even when the load reported a problem, because the loader catches
                    // its own exceptions and returns normally.
                    Preferences.Set(nameof(AppPreferences.PreRefrescarListaClientes), false);
                }
            }
            else
            {
                // Without a route, only the Jefe role may list the whole account. Any other role
                // gets a notice and leaves, and the finally block below still runs.
                if (rol != "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.RutaNoDisponible ?? "",
                        AppResources.MensajeRutaNull ?? "",
                        RxAlertType.Success);

                    return;
                }

                // Every other role returned above, so at this point rol is Jefe and the
                // MisClientes title is the one chosen.
                Title = rol == "Jefe"
                    ? (AppResources.MisClientes ?? "")
                    : (AppResources.Clientes ?? "");

                if (Preferences.Get(nameof(AppPreferences.PreRefrescarListaClientes), false))
                {
                    await ObtenerClientes();
                    Preferences.Set(nameof(AppPreferences.PreRefrescarListaClientes), false);
                }
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        #endregion
        finally
        {
            // Runs on every exit path, including the early return for non-Jefe roles and after
            // caught errors.
            ActualizarPublicidad();
        }
    }

    /// <summary>
    /// Reads only Preferences, so it completes without any service call. The Cobrador branch also
    /// loads the collector id.
    /// </summary>
    private async Task ObtenerConfigInicial()
    {
        try
        {
            // Se hace asi dado que el campo CodigoUsuarioCreador debe traer en todos los registros el codigo del jefe y no del cobrador
            // asi que esta es la forma de lograr que siempre asigne el codigo del jefe
            if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Cobrador")
            {
                // A missing preference yields an empty code, which is then passed unchanged to
                // every loader call.
                codUser = Preferences.Get(nameof(AppPreferences.PreCodigoJefe), "");
                idCobrador = Preferences.Get(nameof(AppPreferences.PreIdCobradorLogueado), -1);
            }
            else
            {
                codUser = Preferences.Get(nameof(AppPreferences.PreCodUsuarioLogueado), "");
            }

            ConfigInicialModel miConfigInicial = new()
            {
                CodigoUsuarioCreador = codUser,
                IdCobrador = idCobrador
            };
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Opens the client editor after two role gates. Supervisor is always refused, and Cobrador is
    /// refused only when PreEditaCliente is exactly N, so a missing or any other value lets the
    /// collector through.
    /// </summary>
    [RelayCommand]
    async Task IrAOpcionesDeCliente(ClienteModel _cliente)
    {
        // Verificar que el supervisor no pare en esta vista
        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);

            return;
        }

        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Cobrador"
            && Preferences.Get(nameof(AppPreferences.PreEditaCliente), "") == "N")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Permiso_denegado_ ?? "",
                AppResources.Para_poder_modificar_información_del_cliente__debes_solicitar_a_tu_jefe_que_te_habilite_el_permiso ?? "",
                RxAlertType.Success);

            return;
        }

        // Stored before navigating so the list can scroll back to this client on return. IndexOf
        // yields -1 when the client is not in ListaClientes, which reads as no position.
        IndiceScroll = ListaClientes.IndexOf(_cliente);

        // ClienteView receives the client under the miCliente key.
        Dictionary<string, object> navigationParameter = new()
        {
            { "miCliente", _cliente },
        };

        //Navegamos a la vista del cliente
        await Shell.Current.GoToAsync("ClienteView", animate: true, navigationParameter);
    }

    /// <summary>
    /// Only the Supervisor role is refused here; unlike editing, there is no Cobrador permission
    /// check.
    /// </summary>
    [RelayCommand]
    async Task IrACalificarCliente(ClienteModel _cliente)
    {
        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);

            return;
        }

        //Navegamos a la vista de calificacion al cliente
        Dictionary<string, object> navigationParameter = new()
        {
            { "miCliente", _cliente },
        };

        //Navegamos a la vista de calificacion al cliente
        await Shell.Current.GoToAsync("CalificarClienteView", animate: true, navigationParameter);
    }

    /// <summary>
    /// Limpia el índice para que el scroll se reactive en la próxima navegación
    /// </summary>
    public void LimpiarIndiceScroll()
    {
        IndiceScroll = -1;
    }

    /// <summary>
    /// Opens the new-loan screen unless a cash close has already been recorded for today. The role
    /// gate comes after ClienteSeleccionado is set, so a refused Supervisor still changes the
    /// selected client.
    /// </summary>
    [RelayCommand]
    async Task IrAPrestamoView(ClienteModel _cliente)
    {
        //Muy importante para que se envie por toda la aplicacion el cliente actual
        ClienteSeleccionado = _cliente;

        // Verificar que el supervisor no pare en esta vista
        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);

            return;
        }

        // DateTime.MinValue is returned when no close has ever been stored. That date is never
        // today, so new loans stay allowed.
        var fechaUltimoCierre = Preferences.Get(nameof(AppPreferences.PreFechaUltimoCierreDeCaja), DateTime.MinValue);
        // Compares calendar days only: a close stored yesterday at any hour gives true, and one
        // stored earlier today gives false.
        bool sinCierreHoy = (fechaUltimoCierre.Date != DateTime.Now.Date)
                ? true // valor cuando la fecha NO es hoy
                : false; // valor cuando la fecha SÍ es hoy

        if (sinCierreHoy)
        {
            // A null client still reaches PrestamoView, just without the miCliente parameter.
            if(_cliente != null )
            {
                // Navegación con parámetros
                var parameters = new Dictionary<string, object>
                {
                    { "miCliente", _cliente }
                };

                await Shell.Current.GoToAsync("PrestamoView", animate: true, parameters);
            }
            else
            {
                //Navegamos a la vista de Prestamo
                await Shell.Current.GoToAsync("PrestamoView", animate: true);
            }
        }
        else
        {
            // Both branches only warn; the wording differs by role.
            if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Jefe")
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Alerta ?? "",
                    AppResources.Ya_se_realizó_cierre_admin ?? "",
                    RxAlertType.Success);
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Alerta ?? "",
                    AppResources.Ya_se_realizó_cierre_cobrador ?? "",
                    RxAlertType.Success);
            }
        }
    }

    /// <summary>
    /// No role or cash-close check here, so any role can see a client's loan list.
    /// </summary>
    [RelayCommand]
    async Task IrAListaPrestamosView(ClienteModel _cliente)
    {
        //Muy importante para que se envie por toda la aplicacion el cliente actual
        ClienteSeleccionado = _cliente;

        // Navegación con parámetros
        var parameters = new Dictionary<string, object>
        {
            { "miCliente", _cliente }
        };

        await Shell.Current.GoToAsync("ListaPrestamosView", animate: true, parameters);
    }

    /// <summary>
    /// Static, so it uses no instance state. The dialer opens with the stored contact number
    /// exactly as saved.
    /// </summary>
    [RelayCommand]
    public static void Llamar(ClienteModel _cliente)
    {
        try
        {
            // Where dialing is unsupported, the command does nothing and shows nothing.
            if (PhoneDialer.Default.IsSupported)
            {
                PhoneDialer.Default.Open(_cliente.NumeroContactoCliente);
            }
        }
        catch (Exception ex)
        {
            // The error display is started without awaiting because this method is synchronous.
            _ = ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }
    /// <summary>
    /// Captures the device position as the client's coordinates, asking first when the client
    /// already has them. The outer finally clears the flag that lets CancelRequest stop a running
    /// lookup.
    /// </summary>
    [RelayCommand]
    async Task ObtenerUbicacionActual(ClienteModel _cliente)
    {
        #region bloque try-finally
        try
        {
            #region Bloque Try-catch
            try
            {
                // verificamos si el cliente ya tiene una coordenada marcada
                if (_cliente.Latitud != 0 && _cliente.Longitud != 0)
                {
                    // Both coordinates must be nonzero to count as marked. A client with latitude
                    // 0 and any longitude skips this question and is overwritten directly.
                    bool confirmado = await Shell.Current.DisplayAlertAsync(
                        AppResources.Confirmación ?? "",
                        AppResources.El_cliente_ya_tiene_una_coordenada_marcada__desea_volver_a_obtener_las_coordenadas_del_cliente + " " + _cliente.NombreCompletoCliente + "?",
                        AppResources.Si ?? "",
                        AppResources.No ?? "");

                    // Declining leaves the stored coordinates untouched, and the finally block
                    // still resets the flag.
                    if (!confirmado)
                    {
                        return;
                    }

                    await GetCurrentLocation(_cliente);
                }
                else
                {
                    // Obtenemos y guardamos la ubicacion del cliente
                    await GetCurrentLocation(_cliente);
                }
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            _isCheckingLocation = false;
        }
    }

    /// <summary>
    /// Debounced text search. Empty text restores the filtered load, and one character does
    /// nothing. Two or more characters wait 500 ms and then replace ListaClientes with matches from
    /// the full account list. The active filter flags do not apply to search results.
    /// </summary>
    [RelayCommand]
    async Task Filtrar()
    {
        if (_limpiandoBusqueda)
        {
            return;
        }

        try
        {
            // Null text is treated as empty.
            var keyword = TextoFiltro?.Trim() ?? string.Empty;

            // Si el texto fue borrado, restaurar la lista original
            if (string.IsNullOrWhiteSpace(keyword))
            {
                // Cancelling a pending search first prevents its results from landing on top of
                // the freshly reloaded list.
                _debounceCts?.Cancel();

                if (Ruta != null)
                {
                    await ObtenerClientesPorRuta();
                }
                else
                {
                    await ObtenerClientes();
                }

                return;
            }

            // 2 letras evita consultas espurias por caracteres sueltos
            if (keyword.Length < 2)
            {
                return;
            }

            // Cancelar la búsqueda anterior y lanzar una nueva con debounce
            _debounceCts?.Cancel();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;

            // A newer keystroke cancels this token during the wait, which throws
            // TaskCanceledException. That exception and OperationCanceledException are caught
            // below and ignored, so only the last search within 500 ms reaches the service.
            await Task.Delay(500, token);
            // Covers a cancellation that arrives just as the delay completes.
            token.ThrowIfCancellationRequested();

            // Solo en la búsqueda reemplazamos la lista para no afectar
            // el estado actual mostrado por los filtros activos
            ListaClientes.Clear();

            string codUsuario;

            // Jefe and Supervisor search under their own code, and every other role under the boss
            // code. This rule is separate from codUser, which treats only Cobrador specially.
            if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Jefe" ||
                Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Supervisor")
            {
                codUsuario = Preferences.Get(nameof(AppPreferences.PreCodUsuarioLogueado), "");
            }
            else
            {
                codUsuario = Preferences.Get(nameof(AppPreferences.PreCodigoJefe), "");
            }

            // The whole account list is fetched on each search and filtered in memory below.
            var rpt = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codUsuario);

            // A search overtaken while the request was in flight stops here, so its results are
            // never added.
            token.ThrowIfCancellationRequested();

            // A failed request is reported as no match, with the same message as an empty result.
            if (!rpt.Success)
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Información ?? "",
                    AppResources.No_se_encontró_el_cliente_que_intentas_buscar ?? "",
                    RxAlertType.Success);

                return;
            }

            IEnumerable<ClienteModel> query;

            if (Ruta != null)
            {
                // A client matches when any of seven text fields contains the keyword, ignoring
                // case. Null or blank fields are skipped before Contains is called on them.
                query = rpt.Data.Where(c =>
                    c.IdRuta == Ruta.IdRuta &&
                    (
                        (!string.IsNullOrWhiteSpace(c.NombreCompletoCliente) && c.NombreCompletoCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.NombresCliente) && c.NombresCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.ApellidosCliente) && c.ApellidosCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.DireccionCliente) && c.DireccionCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.NumDocCliente) && c.NumDocCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.Nota) && c.Nota.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(c.NumeroContactoCliente) && c.NumeroContactoCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    ));
            }
            else
            {
                query = rpt.Data.Where(c =>
                    ((!string.IsNullOrWhiteSpace(c.NombreCompletoCliente) && c.NombreCompletoCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.NombresCliente) && c.NombresCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.ApellidosCliente) && c.ApellidosCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.DireccionCliente) && c.DireccionCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.NumDocCliente) && c.NumDocCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.Nota) && c.Nota.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                     (!string.IsNullOrWhiteSpace(c.NumeroContactoCliente) && c.NumeroContactoCliente.Contains(keyword, StringComparison.OrdinalIgnoreCase))));
            }

            // Example with keyword an: a full name starting with Ana ranks 0, and one that only
            // contains it further in ranks 1. Ties are ordered by full name.
            var clientes = query
                .OrderBy(c => !string.IsNullOrWhiteSpace(c.NombreCompletoCliente)
                            && c.NombreCompletoCliente.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)
                                ? 0
                                : 1) // los que empiezan con el texto primero
                .ThenBy(c => c.NombreCompletoCliente);

            foreach (var cliente in clientes)
            {
                ListaClientes.Add(cliente);
            }

            // The list was cleared before fetching, so an empty list here means no client matched.
            if (!ListaClientes.Any())
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Información ?? "",
                    AppResources.No_se_encontró_el_cliente_que_intentas_buscar ?? "",
                    RxAlertType.Success);
            }
        }
        catch (TaskCanceledException)
        {
            // Se ignora porque el usuario siguió escribiendo
        }
        catch (OperationCanceledException)
        {
            // Se ignora porque el usuario siguió escribiendo
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Shows a not-yet-available notice and does nothing with the client.
    /// </summary>
    [RelayCommand]
    async Task VerEnMapa(ClienteModel _cliente)
    {
        await RxAlertHelper.ShowAlertAsync(
            AppResources.Alerta ?? "",
            "Esta funcionalidad estará disponible próximamente para PC",
            RxAlertType.Success);
    }

    /// <summary>
    /// Records the dragged client and its current index. Drop uses that index later, so both must
    /// come from the same list state.
    /// </summary>
    [RelayCommand]
    async Task Drag(ClienteModel _cliente)
    {
        ClienteSeleccionado = _cliente;

        clienteDrag = _cliente;
        indexDrag = ListaClientes.IndexOf(clienteDrag);
    }

    /// <summary>
    /// Requests a scroll one item beyond the hovered client in the drag direction. Example:
    /// dragging from index 2 over index 5 scrolls to 6, and over index 1 scrolls to 0. Over index 0
    /// the target would be -1, so no scroll is requested. Hovering the dragged item itself requests
    /// nothing.
    /// </summary>
    [RelayCommand]
    async Task DragOver(ClienteModel _cliente)
    {
        #region bloque try-catch-
        try
        {
            int nuevaPosicionScroll = 0;

            if (ListaClientes.IndexOf(_cliente) > ListaClientes.IndexOf(clienteDrag))
            {
                nuevaPosicionScroll = ListaClientes.IndexOf(_cliente) + 1;
                RequestScrollToItem(nuevaPosicionScroll);
            }
            else if (ListaClientes.IndexOf(_cliente) < ListaClientes.IndexOf(clienteDrag))
            {
                nuevaPosicionScroll = ListaClientes.IndexOf(_cliente) - 1;

                if (nuevaPosicionScroll >= 0)
                {
                    RequestScrollToItem(nuevaPosicionScroll);
                }
            }
        }
        #endregion
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Records the drop index and immediately persists the new order.
    /// </summary>
    [RelayCommand]
    async Task Drop(ClienteModel _cliente)
    {
        clienteDrop = _cliente;
        indexDrop = ListaClientes.IndexOf(clienteDrop);

        await ActualizarPosicionCliente();
    }

    /// <summary>
    /// Fetches one client's balance from the service, stores it and pushes it into the matching
    /// list item. The loading dialog is hidden in the outer finally on every path.
    /// </summary>
    [RelayCommand]
    async Task ObtenerSaldoClienteOptimizado(ClienteModel miCliente)
    {
        #region bloque try-finally
        try
        {
            #region bloque try-catch
            try
            {
                ClienteSeleccionado = miCliente;

                DialogService.ShowLoading(AppResources.Verificando_saldos__ ?? "");

                BaseResponse<SaldoModel> respuestaSaldo =
                    await _clienteService.ObtenerSaldoDelCliente(miCliente.IdCliente.ToString());

                // Converted with the invariant culture, so a textual balance is read with a dot as
                // the decimal separator whatever the device language.
                ClienteSeleccionado.Saldo = Convert.ToDecimal(respuestaSaldo.Data.MiSaldo, System.Globalization.CultureInfo.InvariantCulture);

                await ShowMessageHelper.ShowMessage(AppResources.Saldo_del_cliente_verificado ?? "");

                // Actualizamos el saldo del cliente en la base de datos
                await _clienteService.ActualizarSaldoEnCliente(ClienteSeleccionado);

                // Reuses the message handler so the list item with the same IdCliente gets the new
                // balance.
                await OnMessageClienteReceived(ClienteSeleccionado);
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Refreshes every listed client in sequence, with two service calls each. A list of 50 clients
    /// therefore makes 100 calls before the success message.
    /// </summary>
    async Task ActualizarSaldosClientes()
    {
        #region bloque try-finally
        try
        {
            #region bloque try-catch
            try
            {
                DialogService.ShowLoading(AppResources.Verificando_saldos__ ?? "");

                if (ListaClientes != null)
                {
                    // Only item properties change inside the loop. The collection itself is not
                    // modified, so the enumeration stays valid.
                    foreach (var miCliente in ListaClientes)
                    {
                        BaseResponse<SaldoModel> respuestaSaldo =
                            await _clienteService.ObtenerSaldoDelCliente(miCliente.IdCliente.ToString());

                        miCliente.Saldo = Convert.ToDecimal(respuestaSaldo.Data.MiSaldo, System.Globalization.CultureInfo.InvariantCulture);

                        // Actualizamos el saldo del cliente en la base de datos
                        await _clienteService.ActualizarSaldoEnCliente(miCliente);

                        // Here the item passed is already the list item, so the handler copies its
                        // values onto itself.
                        await OnMessageClienteReceived(miCliente);
                    }

                    // The first failing client aborts the rest of the loop through the catch
                    // below. Clients already processed keep their new balances.
                    await ShowMessageHelper.ShowMessage(AppResources.Saldos_verificados ?? "");
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta ?? "",
                        "No hay clientes en la lista para verificar sus saldos",
                        RxAlertType.Success);
                }
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            DialogService.HideLoading();
        }
    }
    /// <summary>
    /// Offers a plain WhatsApp chat or an account statement as text or image. Statements need
    /// exactly one active credit: more than one gives a notice, and a successful response with no
    /// credits shows nothing.
    /// </summary>
    [RelayCommand]
    async Task OpenWhatsapp(ClienteModel _cliente)
    {
        #region bloque try-finally
        try
        {
            #region bloque try-catch
            try
            {
                #region codigo principal
                ClienteSeleccionado = _cliente;
                clienteAuxiliar = _cliente;

                var action = await Shell.Current.DisplayActionSheetAsync(
                    AppResources.Que_quieres_hacer_ ?? "",
                    AppResources.Cancelar ?? "",
                    null,
                    "📝 Enviar estado de cuenta (Texto)",
                    "🖼️ Enviar estado de cuenta (Imagen)",
                    "💬 Escribir mensaje"
                );

                // The branches compare against the same literal button texts passed to the action
                // sheet, so changing one label means changing both.
                if (action == "💬 Escribir mensaje")
                {
                    // The stored contact number is appended as is to the chat link.
                    await Launcher.OpenAsync("https://wa.me/" + _cliente.NumeroContactoCliente);
                }
                else if (action == "📝 Enviar estado de cuenta (Texto)")
                {
                    DialogService.ShowLoading(AppResources.Generando_estado_de_cuenta__un_momento_por_favor__ ?? "");
                    var rptCreditosActivos = await ObtenerPrestamosActivos(_cliente);

                    if (rptCreditosActivos.Success)
                    {
                        if (rptCreditosActivos.Data.Count == 1)
                        {
                            PrestamoModel _prestamoActivo = rptCreditosActivos.Data[0];

                            // CalcularValores fills the shared statement fields, and the statement
                            // is sent only when it succeeded.
                            if (await CalcularValores(_prestamoActivo))
                                await EnviarEstadoCuentaWhatsappTexto(_prestamoActivo);
                        }
                        else if (rptCreditosActivos.Data.Count > 1)
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                AppResources.Alerta ?? "",
                                AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "",
                                RxAlertType.Success);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.El_cliente_no_tiene_crédito_activo ?? "",
                            RxAlertType.Success);
                    }
                }
                else if (action == "🖼️ Enviar estado de cuenta (Imagen)")
                {
                    DialogService.ShowLoading(AppResources.Generando_estado_de_cuenta__un_momento_por_favor__ ?? "");
                    var rptCreditosActivos = await ObtenerPrestamosActivos(_cliente);

                    if (rptCreditosActivos.Success)
                    {
                        if (rptCreditosActivos.Data.Count == 1)
                        {
                            PrestamoModel _prestamoActivo = rptCreditosActivos.Data[0];

                            if (await CalcularValores(_prestamoActivo))
                                await EnviarEstadoCuentaWhatsappPng(_prestamoActivo);
                        }
                        else if (rptCreditosActivos.Data.Count > 1)
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                AppResources.Alerta ?? "",
                                AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "",
                                RxAlertType.Success);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.El_cliente_no_tiene_crédito_activo ?? "",
                            RxAlertType.Success);
                    }
                }
                #endregion
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            // Hides the loading dialog shown by either statement branch, also when the user
            // cancelled the sheet.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Jumps straight to the payment screen for a client with exactly one active credit; otherwise
    /// it explains why it cannot.
    /// </summary>
    [RelayCommand]
    async Task IrAlDetalleCreditoActivo(ClienteModel _cliente)
    {
        #region bloque try-catch
        try
        {
            var rptCreditosActivos = await ObtenerPrestamosActivos(_cliente);

            if (rptCreditosActivos.Success)
            {
                if (rptCreditosActivos.Data.Count == 1)
                {
                    PrestamoModel _prestamoActivo = rptCreditosActivos.Data.First();

                    await IrAPagoView(_cliente, _prestamoActivo);
                }
                else if (rptCreditosActivos.Data.Count > 1)
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta ?? "",
                        AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "",
                        RxAlertType.Success);
                }
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Alerta ?? "",
                    AppResources.El_cliente_no_tiene_crédito_activo ?? "",
                    RxAlertType.Success);
            }
        }
        #endregion
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Thin wrapper over the loan service, keyed by the client id as text. Callers treat a failed
    /// response as no active credit.
    /// </summary>
    async Task<BaseResponse<List<PrestamoModel>>> ObtenerPrestamosActivos(ClienteModel _cliente)
    {
        // Obtenemos los creditos activos del cliente
        return await _prestamoService.ObtenerPrestamosActivosPorIdCliente(_cliente.IdCliente.ToString());
    }

    /// <summary>
    /// Quick payment: checks the role and today's cash close, then starts a GPS lookup and shows
    /// the payment popup for the single active credit. It saves the payment with whatever location
    /// arrived, then optionally sends an updated statement.
    /// </summary>
    [RelayCommand]
    async Task FastPay(ClienteModel _cliente)
    {
        // Verificar que el supervisor no pare en esta vista
        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);

            return;
        }

        #region bloque try-finally
        try
        {
            #region bloque try-catch
            try
            {
                var fechaUltimoCierre = Preferences.Get(nameof(AppPreferences.PreFechaUltimoCierreDeCaja), DateTime.MinValue);
                // Same calendar-day rule as IrAPrestamoView: a close recorded today blocks
                // payments.
                bool sinCierreHoy = (fechaUltimoCierre.Date != DateTime.Now.Date);

                if (sinCierreHoy)
                {
                    // 1. INICIAR la petición de ubicación en segundo plano (NO esperamos aún)
                    // El sistema operativo comienza a buscar/calibrar el GPS inmediatamente.
                    Task<Location?> ubicacionTask = ObtenerUbicacion();

                    // Set before CrearPago and the statement senders, which read these two fields.
                    ClienteSeleccionado = _cliente;
                    clienteAuxiliar = _cliente;

                    var rptCreditosActivos = await ObtenerPrestamosActivos(_cliente);

                    if (rptCreditosActivos.Success)
                    {
                        if (rptCreditosActivos.Data.Count == 1)
                        {
                            PrestamoModel _prestamoActivo = rptCreditosActivos.Data[0];

                            // The popup is seeded with the credit's installment amount.
                            var miPopUp = new JALRONO.Controls.PagoPopup(_prestamoActivo.CuotaPrestamo)
                            {
                                StaysOpen = true
                            };
                            miPopUp.Show(false);

                            // Esperamos el resultado del usuario en el popup
                            var result = await miPopUp.TaskCompletionSource.Task;

                            // A result without a value means the popup was dismissed, so nothing
                            // is saved and no statement is offered.
                            if (result.HasValue)
                            {
                                // The amount is later turned into text with the current culture,
                                // and CrearPago parses that text back.
                                var (monto, nota, metodoPago) = result.Value;

                                // 2. AHORA SÍ esperamos a que se calibre el GPS
                                // Para cuando el usuario terminó de elegir en el popup (que suele tardar > 5seg),
                                // esta tarea ya habrá terminado o el sistema ya tendrá la coordenada en caché.
                                Location? miUbicacion = await ubicacionTask;

                                // Guardamos el pago inmediatamente (coordenadas ya listas o nulas si falló)
                                await CrearPago(_prestamoActivo, monto.ToString(), nota, metodoPago, miUbicacion);

                                // Asked only after the payment attempt, and the answer is compared
                                // with the literal button texts.
                                string action = await Shell.Current.DisplayActionSheet(
                                    AppResources.Deseas_enviar_el_estado_de_cuenta_al_WhastApp_del_cliente_ ?? "",
                                    AppResources.Cancelar ?? "",
                                    null,
                                    "📝 Enviar estado de cuenta (Texto)",
                                    "🖼️ Enviar estado de cuenta (Imagen)");

                                if (action == "📝 Enviar estado de cuenta (Texto)")
                                {
                                    DialogService.ShowLoading(AppResources.Generando_estado_de_cuenta__un_momento_por_favor__ ?? "");

                                    // The credit is reloaded from the service so the statement
                                    // reflects the payment just saved.
                                    var rptPrestamoActualizado = await _prestamoService.ObtenerPrestamoPorId(_prestamoActivo.IdPrestamo.ToString());
                                    PrestamoModel creditoActualizado = rptPrestamoActualizado.Data;

                                    // Enviamos el estado de cuenta con el pago ya realizado
                                    if (await CalcularValores(creditoActualizado))
                                        await EnviarEstadoCuentaWhatsappTexto(creditoActualizado);

                                    ShowAndLoadInterstitial();
                                }
                                else if (action == "🖼️ Enviar estado de cuenta (Imagen)")
                                {
                                    DialogService.ShowLoading(AppResources.Generando_estado_de_cuenta__un_momento_por_favor__ ?? "");

                                    var rptPrestamoActualizado = await _prestamoService.ObtenerPrestamoPorId(_prestamoActivo.IdPrestamo.ToString());
                                    PrestamoModel creditoActualizado = rptPrestamoActualizado.Data;

                                    // Enviamos el estado de cuenta con el pago ya realizado
                                    if (await CalcularValores(creditoActualizado))
                                        await EnviarEstadoCuentaWhatsappPng(creditoActualizado);

                                    ShowAndLoadInterstitial();
                                }
                            }
                        }
                        else if (rptCreditosActivos.Data.Count > 1)
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                AppResources.Alerta ?? "",
                                AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "",
                                RxAlertType.Success);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.El_cliente_no_tiene_crédito_activo ?? "",
                            RxAlertType.Success);
                    }
                }
                else
                {
                    if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Jefe")
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.Ya_se_realizó_cierre_admin ?? "",
                            RxAlertType.Success);
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.Ya_se_realizó_cierre_cobrador ?? "",
                            RxAlertType.Success);
                    }
                }
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            // Hides the loading dialog on every exit, including after the statement branches.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Saves a quick payment, then brings the loan, the client's balance and the list into line
    /// with it. The order matters: the loan is updated from its local Saldo, then the client
    /// balance is reloaded from the service, then the paid client may be hidden.
    /// </summary>
    private async Task CrearPago(PrestamoModel _prestamo, string monto, string nota, string metodoPago, Location? miUbicacion)
    {
        #region bloque try-catch
        try
        {
            #region Logica principal funcion

            // Refuses a payment above the loan balance; for example, a balance of 500 and an
            // amount of 600 is rejected before anything is saved.
            if (_prestamo.Saldo < Convert.ToDecimal(monto))
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Alerta!",
                    "El valor del pago no puede ser mayor al saldo total del crédito",
                    RxAlertType.Success);
                return;
            }

            DialogService.ShowLoading(AppResources.Un_momento_por_favor__ ?? "");

            // ValorPago turns any comma into a dot and parses with the invariant culture, so 120,5
            // is stored as 120.5. CodigoUsuarioCreador is the boss code for non-Jefe roles.
            // IdCobrador is 0 for Jefe and the stored collector id otherwise, and missing
            // coordinates are stored as 0.
            PagoModel _nuevoPago = new PagoModel()
            {
                IdPrestamo = _prestamo.IdPrestamo,
                FechaPago = DateTime.Now,
                TipoPago = "Pago a cuota",
                ValorPago = Convert.ToDecimal(monto.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                NotaPago = nota,
                MetodoPago = metodoPago,

                CodigoUsuarioCreador = Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Jefe"
                                            ? Preferences.Get(nameof(AppPreferences.PreCodUsuarioLogueado), "")
                                            : Preferences.Get(nameof(AppPreferences.PreCodigoJefe), ""),

                IdCobrador = Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Jefe"
                                 ? 0
                                 : Preferences.Get(nameof(AppPreferences.PreIdCobradorLogueado), -1),

                FechaCreacion = DateTime.Now,
                Latitud = miUbicacion != null ? miUbicacion.Latitude : 0,
                Longitud = miUbicacion != null ? miUbicacion.Longitude : 0
            };

            BaseResponse rpt = await _pagoService.CrearActualizarPago(_nuevoPago);
            // On failure the service message is shown, and neither the loan nor the client balance
            // is touched.
            if (!rpt.Success)
            {
                await ShowMessageHelper.ShowMessage(rpt.Message);
                return;
            }

            // Example: a balance of 500 and a payment of 120 leave 380 on the local loan object.
            decimal _saldoModificado = _prestamo.Saldo - Convert.ToDecimal(monto);

            // Actualizamos la propieda para tener los calculos
            _prestamo.Saldo = _saldoModificado;

            // Persists the new balance and settles or reopens the loan according to it.
            await ActualizarPrestamo(_prestamo);

            // Uses ClienteSeleccionado, which FastPay set to the paid client.
            await ActualizarSaldoEnClientePorPagoRapido();

            // Enviamos el mensaje de que en lista clientes se debe sacar el cliente del listado si aun no ha pagado y estan ocultos
            await OnMessagePagoRealizadoReceived(ClienteSeleccionado);

            // The same service message is shown on success.
            await ShowMessageHelper.ShowMessage(rpt.Message);

            #endregion
        }
        #endregion
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    private void ShowAndLoadInterstitial()
    {
    }

    /// <summary>
    /// ActualizarSaldosClientes catches its own errors, so IsRefreshing is always reset after it
    /// returns.
    /// </summary>
    [RelayCommand]
    private async Task RefreshSaldosClientes()
    {
        IsRefreshing = true;
        await ActualizarSaldosClientes();
        IsRefreshing = false;
    }

    /// <summary>
    /// Photo menu for a client: take or pick a photo and upload it, view it full screen, or delete
    /// it. Null clients are ignored, and a cancelled sheet matches none of the options.
    /// </summary>
    [RelayCommand]
    public async Task TakeAndUploadPhoto(ClienteModel cliente)
    {
        if (cliente == null) return;

        ClienteSeleccionado = cliente;

        try
        {
            // Menú para que el usuario elija la acción
            string action = await Shell.Current.DisplayActionSheetAsync(
                AppResources.Que_quieres_hacer_ ?? "",
                AppResources.Cancelar ?? "",
                null,
                AppResources.Tomar_foto ?? "",
                AppResources.Elegir_de_la_galería ?? "",
                AppResources.Ver_imagen ?? "",
                AppResources.Eliminar_imagen ?? ""
            );

            // Options are compared with the same resource texts used to build the sheet.
            if (action == (AppResources.Tomar_foto ?? ""))
            {
                var takePhoto = await ObtenerFotoAsync(tomarFoto: true);
                if (takePhoto != null) await ProcesarYSubirFotoAsync(cliente, takePhoto);
            }
            else if (action == (AppResources.Elegir_de_la_galería ?? ""))
            {
                var pickPhoto = await ObtenerFotoAsync(tomarFoto: false);
                if (pickPhoto != null) await ProcesarYSubirFotoAsync(cliente, pickPhoto);
            }
            else if (action == (AppResources.Ver_imagen ?? ""))
            {
                await VerImagenClienteAsync(cliente);
            }
            else if (action == (AppResources.Eliminar_imagen ?? ""))
            {
                await EliminarImagenClienteAsync(cliente);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Returns null when the camera or gallery yields no file or throws, after showing the error.
    /// Callers therefore only need a null check.
    /// </summary>
    private async Task<FileResult?> ObtenerFotoAsync(bool tomarFoto)
    {
        try
        {
            return tomarFoto
                ? await MediaPicker.CapturePhotoAsync()
                : await MediaPicker.PickPhotoAsync();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
            return null;
        }
    }

    /// <summary>
    /// Upload pipeline: read the file into memory, read its stored orientation, decode, rotate
    /// upright, shrink to fit 600 by 600 and encode as JPEG at quality 70. It then uploads and
    /// stores a cache-busted URL on the client on the main thread.
    /// </summary>
    private async Task ProcesarYSubirFotoAsync(ClienteModel cliente, FileResult photo)
    {
        try
        {
            using var stream = await photo.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The bytes are kept in memory because they are read twice, once for the orientation
            // and once for decoding.
            byte[] bytesOriginales = ms.ToArray();

            var origin = ObtenerOrientacionImagen(bytesOriginales);

            // SKBitmap.Decode returns pixels in stored order without applying the orientation tag.
            // That is why the origin read above is applied next.
            using var bmp = SkiaSharp.SKBitmap.Decode(bytesOriginales);
            if (bmp == null)
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    "No se pudo procesar la imagen seleccionada.",
                    RxAlertType.Success);

                return;
            }

            // ✅ Corregimos rotación usando SKEncodedOrigin
            using var rotated = ApplyEncodedOrigin(bmp, origin);

            // Redimensionar y comprimir
            byte[] imageBytes = RedimensionarYComprimir(rotated, 600, 600, 70);

            // Subir imagen al servidor
            var uploadResponse = await _clienteService.UploadImageAsync(imageBytes, cliente.IdCliente.ToString());
            // A missing response or missing data is treated like a missing path and reported
            // below.
            var rutaImagen = uploadResponse?.Data?.RutaImagen;

            if (string.IsNullOrWhiteSpace(rutaImagen))
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    "El servidor no retornó la ruta de la imagen.",
                    RxAlertType.Success);

                return;
            }

            // Construir URL final y anular caché
            string urlFinal = ConstruirUrlImagen(rutaImagen);

            // Assigned on the main thread. ClienteSeleccionado is reassigned as well, so anything
            // observing the selected client receives the new image.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                cliente.ImagenCliente = urlFinal;
                ClienteSeleccionado = cliente;
            });
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Opens the stored image full screen, or explains that the client has none when the value is
    /// null or blank.
    /// </summary>
    private async Task VerImagenClienteAsync(ClienteModel cliente)
    {
        if (!string.IsNullOrWhiteSpace(cliente.ImagenCliente))
        {
            //Navegamos a la vista para ver la imagen en pantalla completa
            await Shell.Current.Navigation.PushModalAsync(new VerImagenView(cliente.ImagenCliente));
        }
        else
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Imagen_no_disponible ?? "",
                AppResources.Este_cliente_no_tiene_una_imagen_asignada ?? "",
                RxAlertType.Success);
        }
    }

    /// <summary>
    /// Deletes the client's image on the server and shows the default avatar at once. A client
    /// whose current image already is the default avatar file is refused before any confirmation.
    /// </summary>
    private async Task EliminarImagenClienteAsync(ClienteModel cliente)
    {
        string defaultAvatar = "iconocliente.png";

        if (!string.IsNullOrWhiteSpace(cliente.ImagenCliente) &&
            cliente.ImagenCliente.Contains(defaultAvatar))
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Alerta ?? "",
                AppResources.No_se_puede_eliminar_la_imagen_predeterminada_del_cliente ?? "",
                RxAlertType.Success);

            return;
        }

        bool confirmar = await Shell.Current.DisplayAlertAsync(
            AppResources.Eliminar_imagen ?? "",
            AppResources.Estás_seguro_de_que_deseas_eliminar_la_imagen_de_este_cliente + "?",
            AppResources.Si ?? "",
            AppResources.No ?? "");

        if (!confirmar)
            return;

        // Borrar en servidor
        await _clienteService.EliminarImagenAsync(cliente.IdCliente, cliente.ImagenCliente);

        // ✅ Ponemos el avatar por defecto de inmediato en UI
        string cacheBuster = $"t={DateTime.UtcNow.Ticks}";
        // The tick-based query makes each default URL distinct, so an image control that caches by
        // URL loads it again.
        string imagenPorDefecto =
            $"https://cdn.example/Clientes/{defaultAvatar}?{cacheBuster}";

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            cliente.ImagenCliente = imagenPorDefecto;
            ClienteSeleccionado = cliente; // fuerza refresh del Binding en bottom sheet
        });

        await RxAlertHelper.ShowAlertAsync(
            AppResources.Imagen_eliminada ?? "",
            AppResources.La_imagen_del_cliente_ha_sido_eliminada ?? "",
            RxAlertType.Success);
    }

    /// <summary>
    /// Reads the orientation tag through an SKCodec. TopLeft, meaning no change, is returned when
    /// no codec can be created or reading throws.
    /// </summary>
    SkiaSharp.SKEncodedOrigin ObtenerOrientacionImagen(byte[] bytes)
    {
        try
        {
            using var msStream = new SkiaSharp.SKMemoryStream(bytes);
            using var codec = SkiaSharp.SKCodec.Create(msStream);

            return codec?.EncodedOrigin ?? SkiaSharp.SKEncodedOrigin.TopLeft;
        }
        catch
        {
            return SkiaSharp.SKEncodedOrigin.TopLeft;
        }
    }

    /// <summary>
    /// Joins a relative server path onto App.BaseUrl with exactly one slash and appends a
    /// tick-based query. Example: a path of /img/a.jpg with a base ending in a slash yields the
    /// base, one slash, img/a.jpg, then ?t= and the current ticks. Paths already starting with http
    /// are kept as they are.
    /// </summary>
    string ConstruirUrlImagen(string ruta)
    {
        ruta = ruta.Trim();

        string urlFinal = ruta.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? ruta
            : App.BaseUrl.TrimEnd('/') + "/" + ruta.TrimStart('/');

        // ✅ anula caché (muy común en MAUI Image remoto)
        return $"{urlFinal}?t={DateTime.UtcNow.Ticks}";
    }

    /// <summary>
    /// Scales the bitmap by the smaller of the two ratios so it fits the box while keeping its
    /// shape, then encodes it as JPEG at the given quality.
    /// </summary>
    byte[] RedimensionarYComprimir(SkiaSharp.SKBitmap original, int maxAncho, int maxAlto, int calidad = 75)
    {
        float ratioX = (float)maxAncho / original.Width;
        float ratioY = (float)maxAlto / original.Height;
        // Example: 4000 by 3000 into 600 by 600 gives ratios 0.15 and 0.2, so 0.15 is used and the
        // result is 600 by 450. A 300 by 200 image gives ratio 2 and is enlarged to 600 by 400.
        float ratio = Math.Min(ratioX, ratioY);

        // The cast truncates, so fractional sizes round down.
        int width = (int)(original.Width * ratio);
        int height = (int)(original.Height * ratio);

        using var resized = original.Resize(new SkiaSharp.SKImageInfo(width, height), default(SkiaSharp.SKSamplingOptions));
        using var image = SkiaSharp.SKImage.FromBitmap(resized);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, calidad);

        return data.ToArray();
    }

    /// <summary>
    /// Draws the bitmap into a new one laid out for the given EXIF origin. Every case returns a
    /// fresh bitmap, even TopLeft, so the caller can dispose the input and the result separately.
    /// Cases with a quarter turn swap width and height.
    /// </summary>
    SkiaSharp.SKBitmap? ApplyEncodedOrigin(SkiaSharp.SKBitmap bitmap, SkiaSharp.SKEncodedOrigin origin)
    {
        if (bitmap == null)
            return null;

        switch (origin)
        {
            case SkiaSharp.SKEncodedOrigin.TopLeft:
                var original = new SkiaSharp.SKBitmap(bitmap.Info);
                bitmap.CopyTo(original);
                return original;

            case SkiaSharp.SKEncodedOrigin.RightTop: // 90° CW
                var rotated90 = new SkiaSharp.SKBitmap(bitmap.Height, bitmap.Width, false);
                using (var c90 = new SkiaSharp.SKCanvas(rotated90))
                {
                    // Canvas steps apply to the drawn bitmap in reverse order: rotate 90 degrees,
                    // then shift right by the new width. A source pixel at x, y lands at H minus
                    // y, x for a source of height H, so the top-left corner ends at the top-right.
                    c90.Translate(rotated90.Width, 0);
                    c90.RotateDegrees(90);
                    c90.DrawBitmap(bitmap, 0, 0);
                }
                return rotated90;

            case SkiaSharp.SKEncodedOrigin.BottomRight: // 180°
                var rotated180 = new SkiaSharp.SKBitmap(bitmap.Width, bitmap.Height, false);
                using (var c180 = new SkiaSharp.SKCanvas(rotated180))
                {
                    // Rotating 180 degrees about the origin sends everything to negative
                    // coordinates. Shifting by the full size brings it back, mapping x, y to W
                    // minus x, H minus y.
                    c180.Translate(rotated180.Width, rotated180.Height);
                    c180.RotateDegrees(180);
                    c180.DrawBitmap(bitmap, 0, 0);
                }
                return rotated180;

            case SkiaSharp.SKEncodedOrigin.LeftBottom: // 270° CW (90° CCW)
                var rotated270 = new SkiaSharp.SKBitmap(bitmap.Height, bitmap.Width, false);
                using (var c270 = new SkiaSharp.SKCanvas(rotated270))
                {
                    // Rotation by 270 sends x, y to y, minus x. Shifting down by the new height,
                    // which equals the source width W, gives y, W minus x, so the top-left corner
                    // ends at the bottom-left.
                    c270.Translate(0, rotated270.Height);
                    c270.RotateDegrees(270);
                    c270.DrawBitmap(bitmap, 0, 0);
                }
                return rotated270;

            case SkiaSharp.SKEncodedOrigin.TopRight: // flip horizontal
                var flippedH = new SkiaSharp.SKBitmap(bitmap.Width, bitmap.Height, false);
                using (var cH = new SkiaSharp.SKCanvas(flippedH))
                {
                    // The bitmap is first shifted left by its width and then mirrored, mapping x,
                    // y to W minus x, y.
                    cH.Scale(-1, 1);
                    cH.Translate(-bitmap.Width, 0);
                    cH.DrawBitmap(bitmap, 0, 0);
                }

                return flippedH;

            case SkiaSharp.SKEncodedOrigin.BottomLeft: // flip vertical
                var flippedV = new SkiaSharp.SKBitmap(bitmap.Width, bitmap.Height, false);
                using (var cV = new SkiaSharp.SKCanvas(flippedV))
                {
                    // Same idea vertically: x, y maps to x, H minus y.
                    cV.Scale(1, -1);
                    cV.Translate(0, -bitmap.Height);
                    cV.DrawBitmap(bitmap, 0, 0);
                }
                return flippedV;

            case SkiaSharp.SKEncodedOrigin.LeftTop: // rotate 90 CW + flip horizontal
                var rotate90FlipH = new SkiaSharp.SKBitmap(bitmap.Height, bitmap.Width, false);
                using (var cLT = new SkiaSharp.SKCanvas(rotate90FlipH))
                {
                    // Applied to the bitmap in reverse order: shift left by the source width,
                    // mirror horizontally, rotate 90 degrees, then shift right by the new width.
                    cLT.Translate(rotate90FlipH.Width, 0);
                    cLT.RotateDegrees(90);
                    cLT.Scale(-1, 1);
                    cLT.Translate(-bitmap.Width, 0);
                    cLT.DrawBitmap(bitmap, 0, 0);
                }
                return rotate90FlipH;

            case SkiaSharp.SKEncodedOrigin.RightBottom: // rotate 90 CW + flip vertical
                var rotate90FlipV = new SkiaSharp.SKBitmap(bitmap.Height, bitmap.Width, false);
                using (var cRB = new SkiaSharp.SKCanvas(rotate90FlipV))
                {
                    // Applied in reverse order: shift up by the source height, mirror vertically,
                    // rotate 90 degrees, then shift right by the new width.
                    cRB.Translate(rotate90FlipV.Width, 0);
                    cRB.RotateDegrees(90);
                    cRB.Scale(1, -1);
                    cRB.Translate(0, -bitmap.Height);
                    cRB.DrawBitmap(bitmap, 0, 0);
                }
                return rotate90FlipV;

            // Any origin not listed keeps the original pixel layout.
            default:
                var copy = new SkiaSharp.SKBitmap(bitmap.Info);
                bitmap.CopyTo(copy);
                return copy;
        }
    }

    /// <summary>
    /// Carga el estado actual de los filtros desde Preferences
    /// </summary>
    private void CargarFiltrosDesdePreferencias()
    {
        FiltroTodos = Preferences.Get(PreFiltroTodosClientes, true);
        FiltroPaganHoy = Preferences.Get(PreFiltroPaganHoyClientes, false);
        FiltroOcultarPagadosHoy = Preferences.Get(PreFiltroOcultarPagadosHoyClientes, false);
        FiltroOcultarSinSaldo = Preferences.Get(PreFiltroSinSaldoClientes, false);

        ValidarEstadoFiltros();
    }

    /// <summary>
    /// Guarda el estado actual de los filtros en Preferences
    /// para conservarlo aunque se cierre la app
    /// </summary>
    private void GuardarFiltrosEnPreferencias()
    {
        Preferences.Set(PreFiltroTodosClientes, FiltroTodos);
        Preferences.Set(PreFiltroPaganHoyClientes, FiltroPaganHoy);
        Preferences.Set(PreFiltroOcultarPagadosHoyClientes, FiltroOcultarPagadosHoy);
        Preferences.Set(PreFiltroSinSaldoClientes, FiltroOcultarSinSaldo);
    }

    /// <summary>
    /// Evita dejar la vista sin ningún filtro activo
    /// </summary>
    private void ValidarEstadoFiltros()
    {
        bool hayFiltrosEspecificos =
            FiltroPaganHoy ||
            FiltroOcultarPagadosHoy ||
            FiltroOcultarSinSaldo;

        if (!hayFiltrosEspecificos)
        {
            FiltroTodos = true;
            return;
        }

        // Si hay filtros especiales, Todos no debe estar marcado
        if (FiltroTodos && hayFiltrosEspecificos)
        {
            FiltroTodos = false;
        }
    }

    /// <summary>
    /// Marks the loan settled or open from its local Saldo and saves it. A balance of zero or less
    /// is clamped to 0 with EstadoPrestamo 1, keeping an existing FechaLiquidacion or using today.
    /// A positive balance sets EstadoPrestamo 0 and clears the date, which reopens a loan that was
    /// settled.
    /// </summary>
    async Task ActualizarPrestamo(PrestamoModel _prestamo)
    {
        if (_prestamo.Saldo <= 0)
        {
            _prestamo.Saldo = 0;
            _prestamo.EstadoPrestamo = 1;
            // Keeping an existing date means repeated saves of a settled loan do not move its
            // settlement day.
            _prestamo.FechaLiquidacion = _prestamo.FechaLiquidacion == null ? DateTime.Today : _prestamo.FechaLiquidacion;
        }
        else
        {
            _prestamo.EstadoPrestamo = 0;
            _prestamo.FechaLiquidacion = null;
        }

        // Guardamos en DBC los cambios
        await _prestamoService.CrearActualizarPrestamo(_prestamo);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Actualiza el saldo del cliente en la base de datos local luego de realizar un pago..
    /// </summary>
    private async Task ActualizarSaldoEnClientePorPagoRapido()
    {
        #region bloque try-catch
        try
        {
            // Reads ClienteSeleccionado, so callers must set it to the paid client first. The
            // balance comes from the service rather than from the local payment arithmetic.
            BaseResponse<SaldoModel> respuestaSaldo =
                await _clienteService.ObtenerSaldoDelCliente(ClienteSeleccionado.IdCliente.ToString());

            ClienteSeleccionado.Saldo = Convert.ToDecimal(respuestaSaldo.Data.MiSaldo, System.Globalization.CultureInfo.InvariantCulture);

            // Actualizamos el saldo del cliente en la base de datos
            await _clienteService.ActualizarSaldoEnCliente(ClienteSeleccionado);
            // Pushes the new balance into the matching list item.
            await OnMessageClienteReceived(ClienteSeleccionado);
        }
        #endregion
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Loads the clients of Ruta into ListaClientes according to the two day flags, four
    /// combinations in all, then applies the positive-balance filter. Every branch orders by IdRuta
    /// and PosicionCliente and adds a cache buster to image URLs. Ruta must be set, and each branch
    /// returns once done.
    /// </summary>
    async Task ObtenerClientesPorRuta()
    {
        DialogService.ShowLoading(AppResources.Obteniendo_clientes__ ?? "");

        //---------------------------
        // Evitar llamadas concurrentes
        //---------------------------
        if (IsBusy)
            return;

        //---------------------------
        // Limpiar lista actual
        //---------------------------
        if (ListaClientes.Any())
            ListaClientes.Clear();

        #region ciclo try-finally
        try
        {
            #region ciclo try-catch
            try
            {
                // Neither day flag: the full route list, optionally only the clients with a
                // balance.
                if (FiltroOcultarPagadosHoy == false && FiltroPaganHoy == false)
                {
                    var rptClientesPorRuta = await _clienteService.ObtenerClientesPorIdRuta(Ruta.IdRuta.ToString());
                    if (rptClientesPorRuta.Success == true)
                    {
                        if (FiltroOcultarSinSaldo == false)
                        {
                            // Within a single route IdRuta is equal for all, so the order is in
                            // effect PosicionCliente, the value that drag-and-drop maintains.
                            foreach (var miCliente in rptClientesPorRuta.Data
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                        else
                        {
                            foreach (var miCliente in rptClientesPorRuta.Data
                                                    .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                    .OrderBy(c => c.IdRuta)
                                                    .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                    }
                    else
                    {
                        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Cobrador")
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                ":(",
                                AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                RxAlertType.Success);
                            // A route with no clients, or a failed request, shows a notice and
                            // navigates back, for every role.
                            await Shell.Current.GoToAsync(@"..");
                        }
                        else
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                ":(",
                                AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                RxAlertType.Success);
                            await Shell.Current.GoToAsync(@"..");
                        }
                    }
                    return;
                }

                // Hide paid: the route list minus every client who has a payment today.
                if (FiltroOcultarPagadosHoy == true && FiltroPaganHoy == false) // Ocultar pagados
                {
                    List<ClienteModel> todosLosClientesPorUsuario = new List<ClienteModel>();

                    List<int>? idsClientesConPagosHoyOpcional = null;
                    List<int> idsClientesConPagosHoy = new List<int>(); // <- para comparar fácil

                    // Payments today are looked up for the whole account code, not the route. Ids
                    // from other routes simply match nothing here.
                    var rptClientesPagosHoy = await _clienteService.ObtenerClientesConPagosHoy(codUser);
                    // When nobody has paid today, or the lookup fails, the else branch below shows
                    // the whole route, since there is nothing to hide.
                    if (rptClientesPagosHoy.Success == true && rptClientesPagosHoy.Data.Count != 0)
                    {
                        // Obtener IDs de clientes que pagaron hoy
                        var idsClientesConPagosHoyLocal = rptClientesPagosHoy.Data
                                                                    .Select(a => a.IdCliente)
                                                                    .ToList();

                        // Solo usar la lista si realmente contiene valores
                        if (idsClientesConPagosHoyLocal.Count != 0)
                            idsClientesConPagosHoyOpcional = idsClientesConPagosHoyLocal;

                        // Lista no nula y siempre actualizada
                        idsClientesConPagosHoy = idsClientesConPagosHoyOpcional ?? new List<int>();

                        // Sin pagos hoy no se continua
                        if (idsClientesConPagosHoy.Count == 0)
                            return;

                        // El listado de clientes para la ruta sin ningun filtro
                        var rptClientesPRuta = await _clienteService.ObtenerClientesPorIdRuta(Ruta.IdRuta.ToString());

                        // Example: route clients with ids 1, 2 and 3 and payments today from 2 and
                        // 9 leave 1 and 3 to show.
                        if (rptClientesPRuta.Success == true)
                        {
                            // Recorremos el listado para agregarlos a una lista auxiliar que tendra TODOS los clientes sin filtros
                            foreach (var item in rptClientesPRuta.Data)
                            {
                                item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                todosLosClientesPorUsuario.Add(item);
                            }

                            // Seleccionamos los clientes que NO estan en la lista de los que pagaron
                            List<int> idsClientesSinPagoHoy = todosLosClientesPorUsuario
                                                                            .Select(p => p.IdCliente)
                                                                            .Except(idsClientesConPagosHoy)
                                                                            .ToList();

                            // Obtener clientes
                            var clientesQueSiMostraremos = todosLosClientesPorUsuario
                                                                            .Where(s => idsClientesSinPagoHoy.Contains(s.IdCliente));

                            if (FiltroOcultarSinSaldo == false)
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                            else
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                            .Where(c => c.Saldo > 0)  // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                        }
                    }
                    else // Ocultar pagados sin pagos hoy en TODOS los clientes
                    {
                        var rptClientes = await _clienteService.ObtenerClientesPorIdRuta(Ruta.IdRuta.ToString());
                        if (rptClientes.Success == true)
                        {
                            if (FiltroOcultarSinSaldo == false)
                            {
                                foreach (var miCliente in rptClientes.Data
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                            else
                            {
                                foreach (var miCliente in rptClientes.Data
                                                            .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                        }
                        else
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                ":(",
                                AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                RxAlertType.Success);
                            await Shell.Current.GoToAsync(@"..");
                        }
                    }
                    return;
                }

                // Pays today only: the account-wide list of clients due today, restricted to this
                // route.
                if (FiltroOcultarPagadosHoy == false && FiltroPaganHoy == true) // SOLO la clientes que pagan hoy
                {
                    // Due-today clients are fetched for the whole account code and narrowed to
                    // this route in the loops below.
                    var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                    if (rptClientesQuePaganHoy.Success == true)
                    {
                        if (FiltroOcultarSinSaldo == false)
                        {
                            // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                            foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                        .Where(c => c.IdRuta.Equals(Ruta.IdRuta))
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                        else
                        {
                            // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                            foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                        .Where(c => c.IdRuta.Equals(Ruta.IdRuta)
                                                             && c.Saldo > 0)
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.No_hay_clientes_con_pagos_pendientes_para_el_día_de_hoy_en_esta_ruta_ ?? "",
                            RxAlertType.Success);
                    }
                    return;
                }

                // Both day flags: clients due today in this route, minus those who already paid
                // today. With no payments today, every client due today in the route is shown.
                if (FiltroOcultarPagadosHoy == true && FiltroPaganHoy == true) // Solo con pagos hoy y ocultar pagos ya realizados
                {
                    List<ClienteModel> todosLosClientesPorUsuario = new List<ClienteModel>();

                    List<int>? idsClientesConPagosHoyOpcional = null;
                    List<int> idsClientesConPagosHoy = new List<int>(); // <- para comparar fácil

                    var rptClientesPagosHoy = await _clienteService.ObtenerClientesConPagosHoy(codUser);
                    if (rptClientesPagosHoy.Success == true && rptClientesPagosHoy.Data.Count != 0)
                    {
                        // Obtener IDs de clientes que pagaron hoy
                        var idsClientesConPagosHoyLocal = rptClientesPagosHoy.Data
                                                                    .Select(a => a.IdCliente)
                                                                    .ToList();

                        // Solo usar la lista si realmente contiene valores
                        if (idsClientesConPagosHoyLocal.Count != 0)
                            idsClientesConPagosHoyOpcional = idsClientesConPagosHoyLocal;

                        // Lista no nula y siempre actualizada
                        idsClientesConPagosHoy = idsClientesConPagosHoyOpcional ?? new List<int>();

                        // Sin pagos hoy no se continua
                        if (idsClientesConPagosHoy.Count == 0)
                            return;

                        // Same exclusion as the hide-paid branch, applied to the due-today list
                        // instead of the route list.
                        var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                        if (rptClientesQuePaganHoy.Success == true)
                        {
                            // Recorremos el listado para agregarlos a una lista auxiliar que tendra TODOS los clientes sin filtros
                            foreach (var item in rptClientesQuePaganHoy.Data)
                            {
                                item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                todosLosClientesPorUsuario.Add(item);
                            }

                            // Seleccionamos los clientes que NO estan en la lista de los que pagaron
                            List<int> idsClientesSinPagoHoy = todosLosClientesPorUsuario
                                                                            .Select(p => p.IdCliente)
                                                                            .Except(idsClientesConPagosHoy)
                                                                            .ToList();

                            // Obtener clientes
                            var clientesQueSiMostraremos = todosLosClientesPorUsuario
                                                                            .Where(s => idsClientesSinPagoHoy.Contains(s.IdCliente));

                            if (FiltroOcultarSinSaldo == false)
                            {
                                // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                                foreach (var miCliente in clientesQueSiMostraremos
                                                            .Where(t => t.IdRuta.Equals(Ruta.IdRuta))
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                            else
                            {
                                // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                                foreach (var miCliente in clientesQueSiMostraremos
                                                            .Where(t => t.IdRuta.Equals(Ruta.IdRuta)
                                                                 && t.Saldo > 0) // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                        }
                    }
                    else
                    {
                        var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                        if (rptClientesQuePaganHoy.Success == true)
                        {
                            if (FiltroOcultarSinSaldo == false)
                            {
                                // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                                foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                            .Where(c => c.IdRuta.Equals(Ruta.IdRuta))
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                            else
                            {
                                // Filtramos para obtener los que tienen la misma ruta del mismo cobrador
                                foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                            .Where(c => c.IdRuta.Equals(Ruta.IdRuta)
                                                                    && c.Saldo > 0) // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                        }
                        else
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                AppResources.Alerta ?? "",
                                AppResources.No_hay_clientes_con_pagos_pendientes_para_el_día_de_hoy_en_esta_ruta_ ?? "",
                                RxAlertType.Success);
                        }
                    }
                    return;
                }
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Same four flag combinations as ObtenerClientesPorRuta, but over every client of the account
    /// code with no route restriction. ComandoInicial only reaches it for the Jefe role, while
    /// SeleccionarFiltro and Filtrar call it whenever Ruta is null.
    /// </summary>
    async Task ObtenerClientes()
    {
        DialogService.ShowLoading(AppResources.Obteniendo_clientes__ ?? "");

        if (ListaClientes.Any())
            ListaClientes.Clear();

        #region bloque try-finally
        try
        {
            #region bloque try-catch
            try
            {
                #region Bloque if
                if (FiltroOcultarPagadosHoy == false && FiltroPaganHoy == false)
                {
                    var rptClientes = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codUser);

                    if (rptClientes.Success == true)
                    {
                        if (FiltroOcultarSinSaldo == false)
                        {
                            foreach (var miCliente in rptClientes.Data
                                                    .OrderBy(c => c.IdRuta)
                                                    .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                        else
                        {
                            foreach (var miCliente in rptClientes.Data
                                                    .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                    .OrderBy(c => c.IdRuta)
                                                    .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);
                                
                                ListaClientes.Add(miCliente);
                            }
                        }
                    }
                    else
                    {
                        // Hidden before the notice so the loading dialog does not stay over it;
                        // the finally block hides it again.
                        DialogService.HideLoading();

                        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") == "Cobrador")
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                ":(",
                                AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                RxAlertType.Success);

                            await Shell.Current.GoToAsync(@"..");
                        }
                        else
                        {
                            await RxAlertHelper.ShowAlertAsync(
                                ":(",
                                AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                RxAlertType.Success);
                            await Shell.Current.GoToAsync(@"..");
                        }
                    }

                    return;
                }

                // Hide paid across the whole account: ids of clients with a payment today are
                // excluded from the account list.
                if (FiltroOcultarPagadosHoy == true && FiltroPaganHoy == false) // Ocultar pagados
                {
                    List<ClienteModel> todosLosClientesPorUsuario = new List<ClienteModel>();

                    List<int>? idsClientesConPagosHoyOpcional = null;
                    List<int> idsClientesConPagosHoy = new List<int>(); // <- para comparar fácil

                    var rptClientesPagosHoy = await _clienteService.ObtenerClientesConPagosHoy(codUser);
                    if (rptClientesPagosHoy.Success == true && rptClientesPagosHoy.Data.Count != 0)
                    {
                        // Obtener IDs de clientes que pagaron hoy
                        var idsClientesConPagosHoyLocal = rptClientesPagosHoy.Data
                                                                    .Select(a => a.IdCliente)
                                                                    .ToList();

                        // Solo usar la lista si realmente contiene valores
                        if (idsClientesConPagosHoyLocal.Count != 0)
                            idsClientesConPagosHoyOpcional = idsClientesConPagosHoyLocal;

                        // Lista no nula y siempre actualizada
                        idsClientesConPagosHoy = idsClientesConPagosHoyOpcional ?? new List<int>();

                        // Sin pagos hoy no se continua
                        if (idsClientesConPagosHoy.Count == 0)
                            return;

                        // El listado de clientes para la creador sin ningun filtro
                        var rptClientes = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codUser);
                        if (rptClientes.Success == true)
                        {
                            // Recorremos el listado para agregarlos a una lista auxiliar que tendra TODOS los clientes sin filtros
                            foreach (var item in rptClientes.Data)
                            {
                                item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                todosLosClientesPorUsuario.Add(item);
                            }

                            // Seleccionamos los clientes que NO estan en la lista de los que pagaron
                            List<int> idsClientesSinPagoHoy = todosLosClientesPorUsuario.Select(p => p.IdCliente)
                                                                                                .Except(idsClientesConPagosHoy)
                                                                                                .ToList();

                            // Obtener clientes
                            var clientesQueSiMostraremos = todosLosClientesPorUsuario.Where(s => idsClientesSinPagoHoy.Contains(s.IdCliente));

                            if (FiltroOcultarSinSaldo == false)
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                            else
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                        .Where(c => c.Saldo > 0)  // SOLO los que tienen saldo
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                        }
                    }
                    else // Si no existen clientes con pago hoy mostramos todos los clientes por creador
                    {
                        var rptClientes = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codUser);
                        if (rptClientes.Success == true)
                        {
                            if (FiltroOcultarSinSaldo == false)
                            {
                                foreach (var miCliente in rptClientes.Data
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                            else
                            {
                                foreach (var miCliente in rptClientes.Data
                                                            .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                        }
                        else
                        {
                            DialogService.HideLoading();
                            await RxAlertHelper.ShowAlertAsync(
                                    ":(",
                                    AppResources.Aun_no_existen_clientes_registrados_en_esta_ruta ?? "",
                                    RxAlertType.Success);
                            await Shell.Current.GoToAsync(@"..");
                        }
                    }
                    return;
                }

                // Clients due today across the account, with no route filter.
                if (FiltroOcultarPagadosHoy == false && FiltroPaganHoy == true) // Lista de clientes que paga hoy
                {
                    var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                    if (rptClientesQuePaganHoy.Success == true)
                    {
                        if (FiltroOcultarSinSaldo == false)
                        {
                            foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                        else
                        {
                            foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                        .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                        .OrderBy(c => c.IdRuta)
                                                        .ThenBy(n => n.PosicionCliente))
                            {
                                miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                ListaClientes.Add(miCliente);
                            }
                        }
                    }
                    else
                    {
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync(
                            AppResources.Alerta ?? "",
                            AppResources.No_hay_clientes_con_pagos_pendientes_para_el_día_de_hoy_en_esta_ruta_ ?? "",
                            RxAlertType.Success);
                    }
                    return;
                }

                // Due today minus already paid today, across the whole account.
                if (FiltroOcultarPagadosHoy == true && FiltroPaganHoy == true) // Ocultar pagos realizados y clientes con pagos hoy
                {
                    List<ClienteModel> todosLosClientesPorUsuario = new List<ClienteModel>();

                    List<int>? idsClientesConPagosHoyOpcional = null;
                    List<int> idsClientesConPagosHoy = new List<int>(); // <- para comparar fácil

                    var rptClientesPagosHoy = await _clienteService.ObtenerClientesConPagosHoy(codUser);
                    if (rptClientesPagosHoy.Success == true && rptClientesPagosHoy.Data.Count != 0)
                    {
                        // Obtener IDs de clientes que pagaron hoy
                        var idsClientesConPagosHoyLocal = rptClientesPagosHoy.Data
                                                                    .Select(a => a.IdCliente)
                                                                    .ToList();

                        // Solo usar la lista si realmente contiene valores
                        if (idsClientesConPagosHoyLocal.Count != 0)
                            idsClientesConPagosHoyOpcional = idsClientesConPagosHoyLocal;

                        // Lista no nula y siempre actualizada
                        idsClientesConPagosHoy = idsClientesConPagosHoyOpcional ?? new List<int>();

                        // Sin pagos hoy no se continua
                        if (idsClientesConPagosHoy.Count == 0)
                            return;

                        var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                        if (rptClientesQuePaganHoy.Success == true)
                        {
                            // Recorremos el listado para agregarlos a una lista auxiliar que tendra TODOS los clientes sin filtros
                            foreach (var item in rptClientesQuePaganHoy.Data)
                            {
                                item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                todosLosClientesPorUsuario.Add(item);
                            }

                            // Seleccionamos los clientes que NO estan en la lista de los que pagaron
                            List<int> idsClientesSinPagoHoy = todosLosClientesPorUsuario.Select(p => p.IdCliente)
                                                                                                .Except(idsClientesConPagosHoy)
                                                                                                .ToList();

                            // Obtener clientes
                            var clientesQueSiMostraremos = todosLosClientesPorUsuario.Where(s => idsClientesSinPagoHoy.Contains(s.IdCliente));

                            if (FiltroOcultarSinSaldo == false)
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                            else
                            {
                                // Recorremos una lista de clientes
                                foreach (var item in clientesQueSiMostraremos
                                                            .Where(c => c.Saldo > 0)  // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    item.ImagenCliente = AddCacheBuster(item.ImagenCliente);

                                    ListaClientes.Add(item);
                                }
                            }
                        }
                    }
                    else // Ocultar pagados
                    {
                        var rptClientesQuePaganHoy = await _clienteService.ObtenerClientesQuePaganHoy(codUser);
                        if (rptClientesQuePaganHoy.Success == true)
                        {
                            if (FiltroOcultarSinSaldo == false)
                            {
                                foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                            else
                            {
                                foreach (var miCliente in rptClientesQuePaganHoy.Data
                                                            .Where(c => c.Saldo > 0) // SOLO los que tienen saldo
                                                            .OrderBy(c => c.IdRuta)
                                                            .ThenBy(n => n.PosicionCliente))
                                {
                                    miCliente.ImagenCliente = AddCacheBuster(miCliente.ImagenCliente);

                                    ListaClientes.Add(miCliente);
                                }
                            }
                        }
                        else
                        {
                            DialogService.HideLoading();
                            await RxAlertHelper.ShowAlertAsync(
                                AppResources.Alerta ?? "",
                                AppResources.No_hay_clientes_con_pagos_pendientes_para_el_día_de_hoy_en_esta_ruta_ ?? "",
                                RxAlertType.Success);
                        }
                    }
                    return;
                }
                #endregion
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Actualiza la posición del cliente en la base de datos..
    /// </summary>
    private async Task ActualizarPosicionCliente()
    {
        #region bloque try-catch
        // Moves the dragged client from indexDrag to indexDrop, then renumbers every listed client
        // from 1 and saves each one. Equal indexes do nothing.
        try
        {
            if (indexDrag != indexDrop)
            {
                DialogService.ShowLoading(AppResources.Actualizando_la_posición_del_cliente__un_momento_por_favor__ ?? "");

                // Example: A, B, C, D with a drag from 0 and a drop at 2. Removing A gives B, C,
                // D, and inserting at 2 gives B, C, A, D, which are then numbered 1 to 4.
                var itemMoved = ListaClientes[indexDrag];
                ListaClientes.RemoveAt(indexDrag);
                ListaClientes.Insert(indexDrop, itemMoved);

                // Reordenar las posiciones
                for (int i = 0; i < ListaClientes.Count; i++)
                {
                    // Positions follow the displayed list, so under a filter or a search only the
                    // shown clients are renumbered, starting from 1.
                    ListaClientes[i].PosicionCliente = i + 1;
                    // One service call per client, awaited in order. An error stops the loop and
                    // leaves later clients with their old stored position.
                    await _clienteService.ActualizarPosicionCliente(ListaClientes[i]);
                }
            }
        }
        #endregion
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
    /// True from the start of GetCurrentLocation until the finally block of ObtenerUbicacionActual.
    /// CancelRequest acts only while it is set.
    /// </summary>
    bool _isCheckingLocation;
    /// <summary>
    /// Created anew for each lookup; CancelRequest cancels the most recent one.
    /// </summary>
    CancellationTokenSource? _cancelTokenSource;

    /// <summary>
    /// Reads the device position with best accuracy and a 25-second timeout, stores it on the
    /// client and saves the client. On a failed save the previous coordinates are put back and the
    /// error is shown.
    /// </summary>
    async Task GetCurrentLocation(ClienteModel _cliente)
    {
        DialogService.ShowLoading(AppResources.Se_están_obteniendo_las_coordenadas__un_momento_por_favor__ ?? "");

        #region codigo principal
        try
        {
            _isCheckingLocation = true;

            // Ubicacion del usuario
            GeolocationRequest request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(25));

            _cancelTokenSource = new CancellationTokenSource();

            // Cancellable through CancelRequest. A cancellation surfaces as an exception and is
            // shown by the catch below.
            Location location = await Geolocation.Default.GetLocationAsync(request, _cancelTokenSource.Token);

            // No location means nothing is stored and no message appears.
            if (location != null)
            {
                (double latitud, double longitud) = (_cliente.Latitud, _cliente.Longitud);
                // The old values were captured on the line above so the model can be restored if
                // the save fails.
                _cliente.Latitud = location.Latitude;
                _cliente.Longitud = location.Longitude;

                var response = await _clienteService.CrearActualizarCliente(_cliente);
                if (!response.Success)
                {
                    (_cliente.Latitud, _cliente.Longitud) = (latitud, longitud);
                    await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", response.Message ?? "", RxAlertType.Error);
                    return;
                }
                // The message shows the coordinates exactly as stored on the client.
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Ubicación_Actual ?? "",
                    $"La ubicación actual del cliente fué almacenada correctamente.\n\nLatitud: {location.Latitude}\nLongitud: {location.Longitude} \n\nAhora puedes ver este punto en el mapa mediante el botón 'Mapa'.\n\nSi ves que el punto en el mapa no es muy exacto, puedes volver a marcar la coordenada para mejorar su exactitud.",
                    RxAlertType.Success);
            }
        }
        #endregion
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
    /// Cancels an in-flight GetCurrentLocation lookup, but only while one is marked as running and
    /// not already cancelled; otherwise it does nothing.
    /// </summary>
    public void CancelRequest()
    {
        if (_isCheckingLocation && _cancelTokenSource != null && !_cancelTokenSource.IsCancellationRequested)
            _cancelTokenSource.Cancel();
    }

    /// <summary>
    /// Raises ScrollToRequested with the given index. Nothing happens when no handler is attached.
    /// </summary>
    public void RequestScrollToItem(int index)
    {
        ScrollToRequested?.Invoke(this, index);
    }

    /// <summary>
    /// PagoView receives both the client and the loan.
    /// </summary>
    async Task IrAPagoView(ClienteModel _cliente, PrestamoModel _prestamo)
    {
        //Navegamos a la vista de pago
        Dictionary<string, object> navigationParameter = new()
        {
            { "miCliente", _cliente },
            { "miPrestamo", _prestamo }
        };

        await Shell.Current.GoToAsync("PagoView", animate: true, navigationParameter);
    }

    /// <summary>
    /// Quick lookup used during fast payments, with default accuracy and a 10-second timeout. It
    /// returns null when there is no fix, or after showing the error. FastPay starts it before its
    /// popup and awaits it only after the amount is entered.
    /// </summary>
    public async Task<Location?> ObtenerUbicacion()
    {
        try
        {
            var request = new GeolocationRequest
            {
                DesiredAccuracy = GeolocationAccuracy.Default,
                Timeout = TimeSpan.FromSeconds(10)
            };

            var location = await Geolocation.GetLocationAsync(request);

            if (location != null)
            {
                return location;
            }
        }
        catch (Exception ex)
        {
            // Manejo de errores
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        return null;
    }

    /// <summary>
    /// Appends a v=ticks query to remote http or https image paths so image controls fetch them
    /// again. A path already containing ? gets &amp;v= instead. Local file names and blank values
    /// are returned unchanged.
    /// </summary>
    string AddCacheBuster(string imagePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return imagePath;

            // Solo se fuerza recarga cuando sea una imagen remota/online
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                string separator = imagePath.Contains("?") ? "&" : "?";
                return $"{imagePath}{separator}v={DateTime.UtcNow.Ticks}";
            }

            return imagePath;
        }
        catch
        {
            return imagePath;
        }
    }

    /// <summary>
    /// Copies a client received from elsewhere onto the matching list item by IdCliente. Saldo is
    /// always copied, text fields only when non-empty and PosicionCliente only when nonzero. A
    /// message carrying just a new balance therefore leaves the rest intact, and clients not in the
    /// list are ignored.
    /// </summary>
    async Task OnMessageClienteReceived(ClienteModel value)
    {
        var cliente = ListaClientes.FirstOrDefault(item => item.IdCliente == value.IdCliente);
        if (cliente != null)
        {
            cliente.Saldo = value.Saldo;

            if (!string.IsNullOrEmpty(value.NombresCliente))
                cliente.NombresCliente = value.NombresCliente;
            if (!string.IsNullOrEmpty(value.ApellidosCliente))
                cliente.ApellidosCliente = value.ApellidosCliente;
            if (!string.IsNullOrEmpty(value.DireccionCliente))
                cliente.DireccionCliente = value.DireccionCliente;
            if (!string.IsNullOrEmpty(value.NumDocCliente))
                cliente.NumDocCliente = value.NumDocCliente;
            if (!string.IsNullOrEmpty(value.NumeroContactoCliente))
                cliente.NumeroContactoCliente = value.NumeroContactoCliente;
            if (!string.IsNullOrEmpty(value.Nota))
                cliente.Nota = value.Nota;
            if (!string.IsNullOrEmpty(value.NombreRuta))
                cliente.NombreRuta = value.NombreRuta;
            if (value.PosicionCliente != 0)
                cliente.PosicionCliente = value.PosicionCliente;
        }
    }

    /// <summary>
    /// Removes the paid client from the list only while FiltroOcultarPagadosHoy is on. With the
    /// filter off the list stays as it is.
    /// </summary>
    async Task OnMessagePagoRealizadoReceived(ClienteModel value)
    {
        var cliente = ListaClientes.FirstOrDefault(item => item.IdCliente == value.IdCliente);
        if (cliente != null)
        {
            if(FiltroOcultarPagadosHoy)
            {
                ListaClientes.Remove(cliente);
            }
        }
    }

    /// <summary>
    /// Drops the deleted client from the list by IdCliente. Ids not in the list are ignored.
    /// </summary>
    async Task OnMessageClienteEliminadoReceived(ClienteModel value)
    {
        var cliente = ListaClientes.FirstOrDefault(item => item.IdCliente == value.IdCliente);
        if (cliente != null)
        {
            ListaClientes.Remove(cliente);
        }
    }

    #endregion

    #region Calculos

    /// <summary>
    /// Statement fields written by CalcularValores and read by both WhatsApp senders. They describe
    /// the last credit calculated, so a sender must run right after a successful calculation for
    /// the same credit.
    /// </summary>
    string valorPagoParaSMS;
    DateTime fechaVencimiento;
    decimal valorPagado;
    string miInteres;
    decimal valorSaldo;
    string cuotaPromedio;
    string valorPago;
    decimal cuotasPagadas;
    string cuotasPagadasDe;
    decimal cuotasAtrasadas;
    string valorCuotasEnAtraso;
    string moraCuotasAtrasadas;

    /// <summary>
    /// Text defaults of 0 keep Convert.ToDecimal working when the credit has no matching payment.
    /// </summary>
    string ultimoAbono = "0";
    string fechaUltimoAbono = string.Empty;
    string ultimoAbonoInteresMora = string.Empty;
    string fechaUltimoAbonoInteresMora = string.Empty;
    string ultimoAbonoInteresMoraPng = "0";
    string ultimoAbonoFechaValor = "0";

    /// <summary>
    /// Computes the figures of an account statement for one credit from its payments, the stored
    /// loan and its installment dates, and writes them to the shared fields. If any step throws, it
    /// shows the error and returns false; a zero installment or missing date data are examples.
    /// </summary>
    async Task<bool> CalcularValores(PrestamoModel _prestamoActivo)
    {
        // Reset first, because the checks below fill these fields only while they still hold their
        // defaults. Without the reset, a previous credit's last payment would stay.
        ultimoAbono = "0";
        fechaUltimoAbono = string.Empty;
        ultimoAbonoFechaValor = "0";
        ultimoAbonoInteresMora = string.Empty;
        ultimoAbonoInteresMoraPng = "0";
        fechaUltimoAbonoInteresMora = string.Empty;

        #region Bloque try-catch
        try
        {
            decimal valorInteresDelCredito = 0;
            decimal saldo = 0;

            #region Obtenemos los datos del ultimo pago
            var rptPagos = await _pagoService.ObtenerPagosPorIdPrestamo(_prestamoActivo.IdPrestamo.ToString());
            // A failed payments request counts as no payments, so the balance equals the full
            // amount owed.
            List<PagoModel> pagos = rptPagos.Success ? rptPagos.Data : new List<PagoModel>();

            // Only installment payments count toward the total paid and the last payment. The
            // highest IdPago is taken as the most recent.
            var pagosPagoCuota = pagos
                .Where(a => a.TipoPago == "Pago a cuota")
                .OrderByDescending(a => a.IdPago);

            decimal totalPagado = pagosPagoCuota.Sum(pago => pago.ValorPago);

            PagoModel _ultimoAbono = pagosPagoCuota.FirstOrDefault();
            if (_ultimoAbono != null && ultimoAbono == "0")
            {
                ultimoAbono = _ultimoAbono.ValorPagoFormateado;
                fechaUltimoAbono = _ultimoAbono.FechaPagoEdited;
                // Formatted as currency with the current culture, followed by the payment date.
                ultimoAbonoFechaValor = string.Format("{0:C2}", Convert.ToDecimal(ultimoAbono)) + " => " + fechaUltimoAbono;
            }

            #region Obtenemos el ultimo valor pagado por concepto de interes de mora
            // Late-interest payments are tracked separately and do not reduce the balance.
            PagoModel _ultimoPagoPorIntefesMora = pagos.Where(a => a.TipoPago == "InteresMora")
                                                        .OrderByDescending(a => a.IdPago)
                                                        .FirstOrDefault();
            if (_ultimoPagoPorIntefesMora != null && string.IsNullOrEmpty(ultimoAbonoInteresMora))
            {
                fechaUltimoAbonoInteresMora = _ultimoPagoPorIntefesMora.FechaPagoEdited;
                ultimoAbonoInteresMora = $"\n\n===\nUltimo pago por interes de mora\nel {fechaUltimoAbonoInteresMora} por {Convert.ToDecimal(_ultimoPagoPorIntefesMora.ValorPagoFormateado).ToString("C2")}\n===";
                ultimoAbonoInteresMoraPng = _ultimoPagoPorIntefesMora.ValorPagoFormateado;
            }
            #endregion

            #endregion
            // The loan is reloaded so the interest rate and stored totals come from the service,
            // not from the caller's copy.
            var rptPrestamo = await _prestamoService.ObtenerPrestamoPorId(_prestamoActivo.IdPrestamo.ToString());
            PrestamoModel _prestamoSeleccionado = rptPrestamo.Data;

            // The total owed is the loan's stored total when it has one (monthly interest gives a
            // different one); otherwise interest is a flat percentage of the loan amount. For
            // example, a loan of 1000 at 20 gives 200 of interest, so the total owed is 1200.
            valorInteresDelCredito = _prestamoActivo.ValorPrestamo * _prestamoSeleccionado.Interes / 100;

            decimal valorCapital = _prestamoSeleccionado.ValorCapital;

            // Enviamos el saldo a la propiedad
            saldo = (_prestamoSeleccionado.TotalPagarPrestamo > 0 ? _prestamoSeleccionado.TotalPagarPrestamo : _prestamoActivo.ValorPrestamo + valorInteresDelCredito) - totalPagado;

            // Guardamos el saldo en el prestamo
            _prestamoActivo.Saldo = saldo;

            valorPagado = totalPagado;
            miInteres = $"{_prestamoActivo.Interes} % ";
            valorSaldo = saldo;
            cuotaPromedio = _prestamoActivo.CuotaPrestamo.ToString();
            valorPago = cuotaPromedio;

            // Installments covered by the money paid, to two decimals: 300 paid on an installment
            // of 60 gives 5.00, and 250 gives 4.17.
            cuotasPagadas = (Math.Round(totalPagado / _prestamoActivo.CuotaPrestamo, 2));

            #region Obtenemos el listado de fechas de cada cuota DIARIOS y SEMANALES
            var rptFechasPago = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(_prestamoActivo.IdPrestamo);
            // Installment dates arrive as one comma-separated string. Blank entries from leading,
            // trailing or doubled commas are removed.
            string[] fechasArray = rptFechasPago.Data.Fechas.Split(',');
            fechasArray = fechasArray.Where(s => !string.IsNullOrEmpty(s)).ToArray(); // Eliminar entradas vacías

            // Con esto ya se habilita EL PAGO ANTICIPADO QUE EN VERSIONES ANTES NO EXISTIA
            // Por lo que cuando un prestamo esta anticipado ya no se cuentan como cuotas atrasadas ya que se estan adelantando en los pagos
            cuotasAtrasadas = (fechasArray.Count(date => Convert.ToDateTime(date) < DateTime.Now.Date)) - cuotasPagadas;

            // Arrears are the dates strictly before today minus the installments covered. Example:
            // 10 past dates and 4.17 covered give 5.83 overdue, and the amount here is the
            // installment times that count.
            valorCuotasEnAtraso = string.Format("{0:C2}", _prestamoActivo.CuotaPrestamo * cuotasAtrasadas);

            if(cuotasAtrasadas > 0)
            {
                #region Obtener interes y valor mora

                // The late-interest percentage is stored as text and parsed with the current
                // culture. A missing value reads as 0.
                decimal porcentajeInteresPorAtraso = Convert.ToDecimal(Preferences.Get(nameof(AppPreferences.PrePorcentajeInteresPorAtraso), "0"));

                // Example: an installment of 60, 5.83 overdue and 10 percent give 34.98 of late
                // interest.
                moraCuotasAtrasadas = string.Format("{0:C2}", _prestamoActivo.CuotaPrestamo * cuotasAtrasadas * porcentajeInteresPorAtraso / 100); // Calcular el valor del interés
                #endregion
            }
            else
            {
                // Paying ahead makes the difference negative, so it is clamped to 0 and the
                // statement never shows negative arrears.
                cuotasAtrasadas = 0;
            }

            #endregion

            // Example: 4.17 de 24.
            cuotasPagadasDe = $"{cuotasPagadas:N2} de {_prestamoActivo.CantidadCuotasPrestamo}";
            return true;
        }
        #endregion
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
            return false;
        }
    }
    #endregion

    #region WhatsApp engine 

    /// <summary>
    /// Builds the statement text in one of four forms and opens a WhatsApp send link with it. The
    /// forms differ in whether the company header is included and whether the overdue amount is
    /// shown. The phone number is taken from clienteAuxiliar as stored.
    /// </summary>
    async Task EnviarEstadoCuentaWhatsappTexto(PrestamoModel _prestamoActivo) // para TEXTO
    {
        try
        {
            // Enviar mensaje personalizado
            var direccionEmpresa = (Preferences.Get(nameof(AppPreferences.PreDireccionEmpresa), "")).Replace("#", "No.");
            string message;

            // The header is included only when the preference is exactly Y. The address has each #
            // replaced by No. first.
            if (Preferences.Get(nameof(AppPreferences.PreMostrarEmpresaEnEstadoCuenta), "") == "Y")
            {
                // Only when there are arrears does the overdue line also show the amount.
                if (cuotasAtrasadas > 0)
                {
                    message =
                    $"{Preferences.Get(nameof(AppPreferences.PreNombreEmpresa), "")}\n{direccionEmpresa}\nTel:{Preferences.Get(nameof(AppPreferences.PreTelefonoEmpresa), "")}\n\n" +
                        $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                        $"👤 {AppResources.Sr_a_} {clienteAuxiliar.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                        $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                        $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                        $"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
                        $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                        $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas} = {valorCuotasEnAtraso}\n\n" +
                        $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
                        $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                }
                else
                {
                    message =
                    $"{Preferences.Get(nameof(AppPreferences.PreNombreEmpresa), "")}\n{direccionEmpresa}\nTel:{Preferences.Get(nameof(AppPreferences.PreTelefonoEmpresa), "")}\n\n" +
                        $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                        $"👤 {AppResources.Sr_a_} {clienteAuxiliar.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                        $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                        $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                        $"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
                        $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                        $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas}\n\n" +
                        $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
                        $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                }
            }
            else
            {
                if (cuotasAtrasadas > 0)
                {
                    message =
                        $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                        $"👤 {AppResources.Sr_a_} {clienteAuxiliar.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                        $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                        $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                        $"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
                        $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                        $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas} = {valorCuotasEnAtraso}\n\n" +
                        $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
                        $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                }
                else
                {
                    message =
                        $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                        $"👤 {AppResources.Sr_a_} {clienteAuxiliar.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                        $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                        $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                        $"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
                        $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                        $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas}\n\n" +
                        $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
                        $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                }
            }
            // EscapeDataString percent-encodes line breaks, emoji and symbols so they survive
            // inside the text parameter.
            await Launcher.OpenAsync(new Uri($"https://api.whatsapp.com/send?phone={clienteAuxiliar.NumeroContactoCliente}&text={Uri.EscapeDataString(message)}"));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Renders the statement as a PNG, saves it under the Pictures folder, opens it, then opens a
    /// WhatsApp chat with a greeting. It reads the same shared fields as the text version, so
    /// CalcularValores must have run for this credit.
    /// </summary>
    [RelayCommand]
    public async Task EnviarEstadoCuentaWhatsappPng(PrestamoModel _prestamoActivo) // para PNG
    {
        try
        {
            var direccionEmpresa = (Preferences.Get(nameof(AppPreferences.PreDireccionEmpresa), "")).Replace("#", "No.");
            // Company fields are filled only when the preference is exactly Y; otherwise they are
            // left empty.
            bool mostrarEmpresa = Preferences.Get(nameof(AppPreferences.PreMostrarEmpresaEnEstadoCuenta), "") == "Y";

            // ValorUltimoPagoMora is 0 rather than null when there was no late-interest payment.
            // CalcularValores resets its source field to 0, not to empty.
            var datos = new EstadoCuentaModel
            {
                NombreEmpresa = mostrarEmpresa
                    ? Preferences.Get(nameof(AppPreferences.PreNombreEmpresa), "")
                    : string.Empty,

                DireccionEmpresa = mostrarEmpresa
                    ? direccionEmpresa
                    : string.Empty,

                TelefonoEmpresa = mostrarEmpresa
                    ? Preferences.Get(nameof(AppPreferences.PreTelefonoEmpresa), "")
                    : string.Empty,

                Cliente = clienteAuxiliar.NombreCompletoCliente,
                NumeroPrestamo = _prestamoActivo.IdPrestamo.ToString(),
                FechaPrestamo = _prestamoActivo.FechaPrestamo,
                ValorPrestamo = _prestamoActivo.ValorPrestamo,
                CantidadCuotasPrestamo = _prestamoActivo.CantidadCuotasPrestamo,

                FechaUltimoPago = fechaUltimoAbono,
                ValorUltimoPago = Convert.ToDecimal(ultimoAbono),

                FechaUltimoPagoMora = string.IsNullOrEmpty(fechaUltimoAbonoInteresMora)
                    ? (DateTime?)null
                    : Convert.ToDateTime(fechaUltimoAbonoInteresMora),

                ValorUltimoPagoMora = string.IsNullOrEmpty(ultimoAbonoInteresMoraPng)
                    ? (decimal?)null
                    : Convert.ToDecimal(ultimoAbonoInteresMoraPng),

                CuotasPagadas = cuotasPagadas,
                CuotasAtrasadas = cuotasAtrasadas,
                ValorCuotasAtrasadas = valorCuotasEnAtraso,
                Saldo = valorSaldo,
                FechaVencimiento = _prestamoActivo.FechaVencimiento,
            };

            // Null when no logo is configured or loading it fails.
            byte[] marcaAgua = await ObtenerMarcaAguaEstadoCuentaAsync();
            // The header color falls back to a fixed hex value when none is stored.
            string colorEncabezado = Preferences.Get(nameof(AppPreferences.PreColorEncabezadoEstadoCuenta), "#0A8754");

            byte[] pngBytes = GeneradorImagenEstadoCuentaPersonalizado.GenerarEstadoCuentaPng(datos, marcaAgua, colorEncabezado);

            // Only digits are kept, so spaces, plus signs and dashes disappear; for example, +1
            // (23) 45-6 becomes 123456.
            string numeroCliente = clienteAuxiliar.NumeroContactoCliente?.Trim() ?? "";

            // Quitar espacios y caracteres no numéricos
            numeroCliente = new string(numeroCliente.Where(char.IsDigit).ToArray());

            // An empty result stops before any file is written.
            if (string.IsNullOrEmpty(numeroCliente))
            {
                await RxAlertHelper.ShowAlertAsync(
                    "Error",
                    "El número de WhatsApp del cliente no está registrado o no tiene el formato correcto.\nDebe incluir el indicativo del país, solo con dígitos (ejemplo: 573001234567).",
                    RxAlertType.Success);

                return;
            }

            string mensaje = $"{AppResources.MensajeHolaEstadoCuenta}.";
            string fileName = "estado_cuenta_rx.png";

            string carpetaRX = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "JALRONO");

            if (!Directory.Exists(carpetaRX))
                Directory.CreateDirectory(carpetaRX);

            // A fixed file name means each statement replaces the previous one.
            string rutaArchivo = Path.Combine(carpetaRX, fileName);

            // Se elimina el anterior con el mismo nombre para no acumular archivos.
            if (File.Exists(rutaArchivo))
                File.Delete(rutaArchivo);

            await File.WriteAllBytesAsync(rutaArchivo, pngBytes);

            // Abrimos el PNG generado
            await Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(rutaArchivo)
            });

            // The chat link carries only the greeting text. The PNG is opened separately above and
            // is not attached by this code.
            await Launcher.OpenAsync(new Uri(
                $"https://wa.me/{numeroCliente}?text={Uri.EscapeDataString(mensaje)}"));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    async Task GuardarImagenEnFotosIosAsync(byte[] pngBytes, string fileName)
    {
    }

    /// <summary>
    /// Obtiene el logotipo de la empresa para usarlo como marca de agua en el estado de cuenta
    /// </summary>
    async Task<byte[]?> ObtenerMarcaAguaEstadoCuentaAsync()
    {
        try
        {
            // The stored value may be a local file path or an absolute URL, tried in that order.
            string rutaLogo = Preferences.Get(nameof(AppPreferences.PreRutaLogoEmpresaEstadoCuenta), "");

            if (string.IsNullOrWhiteSpace(rutaLogo))
                return null;

            // Si la ruta es local en el dispositivo
            if (File.Exists(rutaLogo))
            {
                return await File.ReadAllBytesAsync(rutaLogo);
            }

            // Si la ruta fuera una URL remota
            if (Uri.TryCreate(rutaLogo, UriKind.Absolute, out var uri))
            {
                // A new client is created and disposed on each call.
                using var client = new HttpClient();
                return await client.GetByteArrayAsync(uri);
            }
        }
        catch (Exception)
        {
        }

        // Any error or an unusable path yields null, and the statement is then drawn without a
        // watermark.
        return null;
    }
    #endregion

    #region  Anuncion Inter

    private void SetInterstitialEvents()
    {
    }

    private void Current_OnInterstitialLoaded(object sender, EventArgs e)
    {
    }

    private void ShowInterstitial()
    {
    }

    private void Current_OnInterstitialClosed(object sender, EventArgs e)
    {
    }

    private void Current_OnInterstitialOpened1(object sender, EventArgs e)
    {
    }
    #endregion

    // Cliente seleccionado / ViewModel
    [RelayCommand]
    private async Task AbrirMenuCliente(ClienteModel cliente)
    {
        // A null client is ignored.
        if (cliente == null)
        {
            return;
        }

        // Edit, rate or delete menu for one client.
        string action = await Shell.Current.DisplayActionSheetAsync(
            AppResources.MasOpciones,
            AppResources.Cancelar ?? "",
            null,
            AppResources.EditarCliente ?? "",
            AppResources.CalificarCliente ?? "",
            AppResources.EliminarCliente ?? "");

        // A dismissed sheet returns null or the cancel text, and both end the command.
        if (string.IsNullOrWhiteSpace(action) || action == (AppResources.Cancelar ?? ""))
            return;

        if (action == (AppResources.EditarCliente ?? ""))
        {
            // Editing goes through IrAOpcionesDeCliente, so its role and permission checks still
            // apply.
            await IrAOpcionesDeCliente(cliente);
            return;
        }

        // Rating shows a coming-soon notice here instead of opening IrACalificarCliente.
        if (action == (AppResources.CalificarCliente ?? ""))
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Información ?? "",
                AppResources.DisponibleProximamente ?? "", 
                RxAlertType.Info);

            return;
        }

        if (action == (AppResources.EliminarCliente ?? ""))
        {
            await EliminarCliente(cliente);
            return;
        }
    }

    /// <summary>
    /// Deletes a client with its loans and payments after three gates. Only the Jefe role may
    /// proceed, the client must have no payments today, and the boss password must be re-entered
    /// and match by its SHA-256 hash.
    /// </summary>
    [RelayCommand]
    private async Task EliminarCliente(ClienteModel cliente)
    {
        if (Preferences.Get(nameof(AppPreferences.PreRolLogueado), "") != "Jefe")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);

            return;
        }

        #region bloque try-finally
        try
        {
            #region bloque try-catch 
            try
            {
                var verPagosHoy = await _pagoService.VerificarPagosHoy(cliente.IdCliente.ToString());
                // Any payment today blocks deletion.
                if (verPagosHoy.Data.PagosHoy)
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta ?? "",
                        AppResources.mensajeVerificaPagosHoy ?? "",
                        RxAlertType.Success);
                    return;
                }

                string passwordIngresado = await Shell.Current.DisplayPromptAsync(
                    AppResources.IMPORTANTE ?? "",
                    AppResources.mensaje1EliminacionCliente + "\n" + "\n" +
                    AppResources.mensaje2EliminacionCliente + "\n" + "\n" +
                    AppResources.mensaje3EliminacionCliente,
                    "OK",                                 // 👈 nombre del botón de aceptar
                    "Cancel",                             // 👈 nombre del botón de cancelar
                    AppResources.Contraseña ?? "",        // 👈 placeholder del entry
                    -1,
                    null,
                    ""
                );

                // Cancel yields null and ends the command. An empty entry is still hashed and
                // compared.
                if (passwordIngresado == null) // null si le da cancelar
                    return;

                Utilidades miUtilidad = new Utilidades();
                // The typed text is hashed with GetSha256 so it can be compared against the stored
                // value below.
                string myPassword = miUtilidad.GetSha256(passwordIngresado);

                string passwordJefeLogueado = await ObtenerPasswordJefeLogueadoAsync();

                if (myPassword == passwordJefeLogueado)
                {
                    #region Bloque eliminacion 
                    DialogService.ShowLoading(AppResources.Un_momento_por_favor__eliminando_toda_la_información_del_cliente__ ?? "");

                    // Only the id and the image path are passed to the service and to the deletion
                    // message.
                    ClienteModel _clienteModelDTO =
                    new ClienteModel()
                    {
                        IdCliente = cliente.IdCliente,
                        ImagenCliente = cliente.ImagenCliente
                    };

                    //Realizamos la eliminacion del cliente
                    BaseResponse<EliminarClienteResponse> rptC = await _clienteService.EliminarClientePrestamosYPagos(_clienteModelDTO);

                    //Verificamos si se debe eliminar la imagen del cliente ya que no es la del por defecto
                    if (!_clienteModelDTO.ImagenCliente.Contains("iconocliente.png"))
                    {
                        // The server copy of the image is removed only when it is not the default
                        // avatar.
                        await EliminarImagenCliente(_clienteModelDTO);
                    }

                    DialogService.HideLoading();

                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.EliminaciónExitosa ?? "",
                        rptC.Data.MensajeLargo + ".",
                        RxAlertType.Success);

                    // Every registered recipient is notified, this view model included, so
                    // OnMessageClienteEliminadoReceived removes the client from this list.
                    WeakReferenceMessenger.Default.Send(new SendClienteEliminadoMessage(_clienteModelDTO));

                }
                #endregion
                else
                {
                    DialogService.HideLoading();

                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta ?? "",
                        AppResources.La_contraseña_no_es_correcta ?? "",
                        RxAlertType.Success);
                }
            }
            #endregion
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Asks the service to remove the client's image by id and stored path.
    /// </summary>
    async Task EliminarImagenCliente(ClienteModel _cliente)
    {
        var imagePath = _cliente.ImagenCliente;

        await _clienteService.EliminarImagenAsync(_cliente.IdCliente, imagePath);
    }

    /// <summary>
    /// Returns the boss password hash, preferring SecureStorage. If SecureStorage holds it, the
    /// Preferences copy is removed. If not, the Preferences value is copied into SecureStorage and
    /// removed from Preferences, so afterwards it lives only in secure storage.
    /// </summary>
    private async Task<string> ObtenerPasswordJefeLogueadoAsync()
    {
        try
        {
            string password = await SecureStorage.Default.GetAsync(nameof(AppPreferences.PrePasswordJefeLogueado));

            if (!string.IsNullOrEmpty(password))
            {
                Preferences.Remove(nameof(AppPreferences.PrePasswordJefeLogueado));
                return password;
            }
        }
        catch
        {
            // A failing secure read clears that entry and falls through to the Preferences value.
            SecureStorage.Default.Remove(nameof(AppPreferences.PrePasswordJefeLogueado));
        }

        string passwordLegacy = Preferences.Get(nameof(AppPreferences.PrePasswordJefeLogueado), "");

        if (!string.IsNullOrEmpty(passwordLegacy))
        {
            try
            {
                await SecureStorage.Default.SetAsync(nameof(AppPreferences.PrePasswordJefeLogueado), passwordLegacy);
            }
            finally
            {
                // Preferences loses the value even if the secure write throws, and that exception
                // then reaches the caller's catch.
                Preferences.Remove(nameof(AppPreferences.PrePasswordJefeLogueado));
            }
        }

        // Empty when neither store has a value.
        return passwordLegacy;
    }
}
