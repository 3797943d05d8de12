/*
 * Drives a page that reports overdue loans. It loads totals, grouped into four pairs of credit
 * count and balance, and a list of detail rows, and it offers commands that act on a single row.
 * ComandoInicial fills the route picker for the Jefe and Supervisor roles, picks a route, and then
 * calls ObtenerCarteraVencida. Later route changes and SendCreditoMessage messages reload the
 * report through that same method. The logged-in role is read from Preferences on each call and
 * decides which filter arguments are sent and whether Excel export is allowed. Row commands either
 * navigate with a ClienteModel parameter or first fetch the full client record through
 * ObtenerClienteCompleto.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Globalization;
using System.Collections.ObjectModel;
using JALRONO.Helpers;
using Enums = JALRONO.Helpers.Enums;

namespace JALRONO.ViewModels;

[QueryProperty("RutaInicial", "miRuta")]
public partial class RptCarteraVencidaViewModel : BaseViewModel
{
    #region Properties

    private readonly ReportesService _reporteService;
    private readonly RutaService _rutaService;
    private readonly IDocumentService _documentService;
    private readonly ClienteService _clienteService;

    /// <summary>
    /// Set by Shell navigation from the "miRuta" query parameter. ComandoInicial uses only its
    /// IdRuta, to preselect the matching entry in ListaRutas.
    /// </summary>
    [ObservableProperty] RutaModel? rutaInicial;
    [ObservableProperty] RutaModel? rutaSeleccionada;
    /// <summary>
    /// The constructor sets this to true for the "Jefe" and "Supervisor" role strings.
    /// ComandoInicial turns it off again for those roles if no routes were loaded.
    /// </summary>
    [ObservableProperty] bool isVisibleRutas;

    [ObservableProperty] int clientesEnMora;
    [ObservableProperty] int creditosVencidos;
    [ObservableProperty] decimal saldoTotalVencido;
    [ObservableProperty] int creditos1a30;
    [ObservableProperty] decimal saldo1a30;
    [ObservableProperty] int creditos31a60;
    [ObservableProperty] decimal saldo31a60;
    [ObservableProperty] int creditos61a90;
    [ObservableProperty] decimal saldo61a90;
    [ObservableProperty] int creditosMas90;
    [ObservableProperty] decimal saldoMas90;

    [ObservableProperty] RptCarteraVencidaDetalleModel? itemSeleccionado;

    public ObservableCollection<RutaModel> ListaRutas { get; } = [];
    public ObservableCollection<RptCarteraVencidaDetalleModel> ListaDetalle { get; } = [];
    /// <summary>
    /// While true, OnRutaSeleccionadaChanged skips its reload. Assigning the initial route
    /// therefore does not start a load before the one at the end of ComandoInicial.
    /// </summary>
    private bool _inicializando;

    /// <summary>
    /// Prevents overlapping runs of ObtenerCarteraVencida. A call that arrives while a load is in
    /// flight is dropped, not queued.
    /// </summary>
    private bool _cargando = false;
    /// <summary>
    /// Holds the creator code used by the latest report load and is copied into ClienteModel when
    /// navigating to a client's loans. It stays empty until the first load runs.
    /// </summary>
    private string _codigoUsuarioCreadorActual = string.Empty;

    #endregion

    #region Constructor

    public RptCarteraVencidaViewModel(ReportesService reporteService, RutaService rutaService, IDocumentService documentService, ClienteService clienteService)
    {
        _reporteService = reporteService;
        _rutaService = rutaService;
        _documentService = documentService;
        _clienteService = clienteService;

        string? rolLogueado = Preferences.Get(Constantes.Preferences.PreRolLogueado, "");
        IsVisibleRutas = rolLogueado == "Jefe" || rolLogueado == "Supervisor";

        // Any SendCreditoMessage reloads the report. The task is not awaited, so the handler
        // returns at once, and errors are handled inside ObtenerCarteraVencida.
        WeakReferenceMessenger.Default.Register<SendCreditoMessage>(this, (r, m) =>
        {
            ObtenerCarteraVencida();
        });
    }

    #endregion

    #region Commands

    [RelayCommand]
    async Task ComandoInicial()
    {
        _inicializando = true;

        try
        {
            Title = AppResources.Reportes_CarteraVencida ?? "";

            string? rolLogueado = Preferences.Get(Constantes.Preferences.PreRolLogueado, "");

            if (rolLogueado == Constantes.Roles.Jefe || rolLogueado == Constantes.Roles.Supervisor)
            {
                // Routes are fetched only on the first run; later runs reuse the list and keep the
                // current selection.
                if (!ListaRutas.Any())
                    await ObtenerRutas();

                IsVisibleRutas = ListaRutas.Any();

                if (RutaSeleccionada == null)
                {
                    RutaSeleccionada = RutaInicial == null
                        ? ListaRutas.FirstOrDefault()
                        : ListaRutas.FirstOrDefault(r => r.IdRuta == RutaInicial.IdRuta) ?? ListaRutas.FirstOrDefault();
                }
            }

            // Cleared before loading so that later route changes trigger reloads. The finally
            // block clears it again if an exception skipped this line.
            _inicializando = false;

            // The detail list doubles as a loaded flag. A non-empty list is kept as it is, while
            // an empty result means the next run fetches again.
            if (!ListaDetalle.Any())
                await ObtenerCarteraVencida();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            _inicializando = false;
        }
    }

    [RelayCommand]
    async Task Informacion(string mensaje)
    {
        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, Enums.RX.Helpers.RxAlertType.Success);
    }

    [RelayCommand]
    async Task ExportarExcel()
    {
        try
        {
            string? rolLogueado = Preferences.Get(Constantes.Preferences.PreRolLogueado, "");
            // Only the Jefe role may export. Every other role sees an access message and no file
            // is written.
            if (rolLogueado != Constantes.Roles.Jefe)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", Enums.RX.Helpers.RxAlertType.Success);
                return;
            }

            // The spread copies the current rows into an array, so the export works from a
            // snapshot of the list. The export is labelled with the selected route's name when one
            // is set.
            await _documentService.CrearReporteCarteraVencidaExcel("ReporteCarteraVencidaRX.xlsx", [.. ListaDetalle], RutaSeleccionada?.NombreRuta);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    async Task OpenWhatsapp(RptCarteraVencidaDetalleModel _cliente)
    {
        try
        {
            // The contact number is appended to the WhatsApp link exactly as stored, so any spaces
            // or symbols in it end up in the URL.
            await Launcher.OpenAsync("https://wa.me/" + _cliente.NumeroContactoCliente);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    public static void Llamar(RptCarteraVencidaDetalleModel _cliente)
    {
        try
        {
            // On devices without a dialer the command does nothing and shows no message.
            if (PhoneDialer.Default.IsSupported)
                PhoneDialer.Default.Open(_cliente.NumeroContactoCliente);
        }
        catch (Exception ex)
        {
            // This method is synchronous, so the error dialog task is started and discarded rather
            // than awaited.
            _ = ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task IrADetalleCredito(RptCarteraVencidaDetalleModel _item)
    {
        if (_item == null)
            return;

        try
        {
            DialogService.ShowLoading("Cargando créditos del cliente...", false);

            BaseResponse<SaldoModel>? respuestaSaldo =
                await _clienteService.ObtenerSaldoDelCliente(_item.IdCliente.ToString());

            // A missing, failed or empty balance response yields 0. Otherwise the text is parsed
            // with the invariant culture, so "1500.50" becomes 1500.50 whatever the device locale,
            // and a malformed value throws into the catch below.
            decimal saldo = respuestaSaldo is not null &&
                            respuestaSaldo.Success &&
                            !string.IsNullOrEmpty(respuestaSaldo.Data?.MiSaldo) ? Convert.ToDecimal(respuestaSaldo.Data.MiSaldo, CultureInfo.InvariantCulture) : 0;

            // The row is mapped into a ClienteModel for the loans page. A null IdRuta becomes 0,
            // and the loan id is passed as text.
            ClienteModel cliente = new()
            {
                IdCliente = _item.IdCliente,
                NombresCliente = _item.NombresCliente,
                ApellidosCliente = _item.ApellidosCliente,
                NumeroContactoCliente = _item.NumeroContactoCliente,
                IdRuta = _item.IdRuta ?? 0,
                NombreRuta = _item.NombreRuta,
                CodigoUsuarioCreador = _codigoUsuarioCreadorActual,
                Saldo = saldo,
                IdPrestamo = _item.IdPrestamo.ToString(),
            };

            Dictionary<string, object?> parameters = new()
            {
                { "miCliente", cliente }
            };

            await Shell.Current.GoToAsync("ListaPrestamosView", true, parameters);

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
    private async Task ObtenerUbicacionActual(RptCarteraVencidaDetalleModel _item)
    {
        try
        {
            var cliente = await ObtenerClienteCompleto(_item);

            if (cliente is null)
                return;

            // A coordinate counts as already set only when both latitude and longitude are
            // non-zero. In that case the user must confirm before it is overwritten.
            if (cliente.Latitud != 0 && cliente.Longitud != 0)
            {
                bool desea = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", AppResources.El_cliente_ya_tiene_una_coordenada_marcada__desea_volver_a_obtener_las_coordenadas_del_cliente + " " + cliente.NombreCompletoCliente + "?", AppResources.Si ?? "", AppResources.No ?? "");

                if (!desea)
                    return;
            }

            await GetCurrentLocation(cliente);

        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task VerEnMapa(RptCarteraVencidaDetalleModel _item)
    {
        try
        {
            var cliente = await ObtenerClienteCompleto(_item);

            if (cliente is null)
                return;

            // The map opens only when both coordinates are non-zero; otherwise the user is
            // reminded to capture them first.
            if (cliente.Latitud == 0 || cliente.Longitud == 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_aún_no_tiene_marcada_su_coordenada__recuerda_marcar_la_coordenada_en_el_punto_donde_se_encuentra_el_cliente_ ?? "", Enums.RX.Helpers.RxAlertType.Success);
                return;
            }

            Dictionary<string,
            object?> parameters = new()
                {
                    { "miCliente", cliente }
                };

            await Shell.Current.GoToAsync("MapaView", true, parameters);

        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the full client record, including its coordinates, by fetching every client of the
    /// row's route and matching on IdCliente. It shows an alert and returns null when the route is
    /// null or not positive, or when no client matches. There is no catch, so service exceptions
    /// reach the calling command's handler, while the finally still hides the loading dialog.
    /// </summary>
    private async Task<ClienteModel?> ObtenerClienteCompleto(RptCarteraVencidaDetalleModel _item)
    {
        try
        {
            DialogService.ShowLoading("Cargando información del cliente...", false);

            if (_item.IdRuta == null || _item.IdRuta <= 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se pudo determinar la cartera del cliente.", Enums.RX.Helpers.RxAlertType.Success);
                return null;
            }

            BaseResponse<List<ClienteModel>>? respuesta =
                await _clienteService.ObtenerClientesPorIdRuta(_item.IdRuta.Value.ToString());

            ClienteModel? cliente = respuesta?.Data?.FirstOrDefault(c => c.IdCliente == _item.IdCliente);

            if (cliente is null)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se pudo cargar la información completa del cliente.", Enums.RX.Helpers.RxAlertType.Success);
                return null;
            }

            return cliente;
        }
        finally
        {
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Generated change hook that reloads the report when the user picks a route. It does nothing
    /// during initialization or when the selection becomes null, and the returned task is
    /// discarded.
    /// </summary>
    partial void OnRutaSeleccionadaChanged(RutaModel? value)
    {
        if (_inicializando || value == null)
            return;

        ObtenerCarteraVencida();
    }

    private async Task ObtenerCarteraVencida()
    {
        if (_cargando) return;
        _cargando = true;

        try
        {
            DialogService.ShowLoading("Obteniendo cartera vencida...", false);

            string codigoUsuarioCreador;
            int? idRuta = null;
            int? idCobrador = null;
            int? idSupervisor = null;

            string? rolLogueado = Preferences.Get(Constantes.Preferences.PreRolLogueado, "");
            // Jefe and Supervisor query under their own user code and the selected route. Any
            // other role queries under its boss's code, filtered by its own collector id (-1 when
            // that preference is unset).
            if (rolLogueado == Constantes.Roles.Jefe || rolLogueado == Constantes.Roles.Supervisor)
            {
                codigoUsuarioCreador = Preferences.Get(Constantes.Preferences.PreCodUsuarioLogueado, "");

                idRuta = RutaSeleccionada?.IdRuta > 0 ? RutaSeleccionada.IdRuta : null;

                if (rolLogueado == Constantes.Roles.Supervisor && idRuta == null)
                    idSupervisor = Preferences.Get(Constantes.Preferences.PreIdUsuario, 0);
            }
            else
            {
                codigoUsuarioCreador = Preferences.Get(Constantes.Preferences.PreCodigoJefe, "");
                idCobrador = Preferences.Get(Constantes.Preferences.PreIdCobradorLogueado, -1);
            }

            _codigoUsuarioCreadorActual = codigoUsuarioCreador;

            var respuesta = await _reporteService.ObtenerCarteraVencida(
                codigoUsuarioCreador,
                idRuta,
                idCobrador,
                idSupervisor
            );

            // On success, the totals replace the displayed figures and the detail list is rebuilt.
            // On failure, the previous figures and rows stay on screen beneath an alert.
            if (respuesta.Success && respuesta.Data != null)
            {
                ClientesEnMora = respuesta.Data.Totales.ClientesEnMora;
                CreditosVencidos = respuesta.Data.Totales.CreditosVencidos;
                SaldoTotalVencido = Convert.ToDecimal(respuesta.Data.Totales.SaldoTotalVencido);

                Creditos1a30 = respuesta.Data.Totales.Creditos1a30;
                Saldo1a30 = Convert.ToDecimal(respuesta.Data.Totales.Saldo1a30);

                Creditos31a60 = respuesta.Data.Totales.Creditos31a60;
                Saldo31a60 = Convert.ToDecimal(respuesta.Data.Totales.Saldo31a60);

                Creditos61a90 = respuesta.Data.Totales.Creditos61a90;
                Saldo61a90 = Convert.ToDecimal(respuesta.Data.Totales.Saldo61a90);

                CreditosMas90 = respuesta.Data.Totales.CreditosMas90;
                SaldoMas90 = Convert.ToDecimal(respuesta.Data.Totales.SaldoMas90);

                if (ListaDetalle.Any())
                    ListaDetalle.Clear();

                foreach (var item in respuesta.Data.Detalle)
                    ListaDetalle.Add(item);
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontró información de cartera vencida", Enums.RX.Helpers.RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Reset in the finally block so that a thrown error cannot block later loads.
            DialogService.HideLoading();
            _cargando = false;
        }
    }

    private async Task ObtenerRutas()
    {
        BaseResponse<List<RutaModel>> respuesta;

        string? rolLogueado = Preferences.Get(Constantes.Preferences.PreRolLogueado, "");

        if (rolLogueado == Constantes.Roles.Supervisor)
        {
            int idUsuario = Preferences.Get(Constantes.Preferences.PreIdUsuario, 0);
            respuesta = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuario);
        }
        else
        {
            string codigoJefe = Preferences.Get(Constantes.Preferences.PreCodUsuarioLogueado, "");
            respuesta = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codigoJefe);
        }

        if (respuesta.Success)
        {
            ListaRutas.Add(new RutaModel { NombreRuta = AppResources.Ver_todo ?? "", IdRuta = -1 });
            foreach (RutaModel item in respuesta.Data.OrderBy(r => r.NombreRuta))
                ListaRutas.Add(item);
        }
    }

    private async Task GetCurrentLocation(ClienteModel _cliente)
    {
        DialogService.ShowLoading(AppResources.Se_están_obteniendo_las_coordenadas__un_momento_por_favor__ ?? "", false);

        try
        {
            // Uses high accuracy with a 10-second timeout. A null location ends the command
            // silently, with no save and no message.
            GeolocationRequest request = new(GeolocationAccuracy.High, TimeSpan.FromSeconds(10));

            Location? location = await Geolocation.Default.GetLocationAsync(request);

            if (location != null)
            {
                // The coordinates are written onto the fetched record and the whole client is
                // saved. On a failed save the server message is shown, although the in-memory
                // record already holds the new values.
                _cliente.Latitud = location.Latitude;
                _cliente.Longitud = location.Longitude;

                var response = await _clienteService.CrearActualizarCliente(_cliente);
                if (!response.Success)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", response.Message ?? "", Enums.RX.Helpers.RxAlertType.Error);
                    return;
                }

                await RxAlertHelper.ShowAlertAsync(AppResources.Ubicación_Actual ?? "", $"La ubicación actual del cliente fué almacenada correctamente.\n\n" + $"Latitud: {location.Latitude}\n" + $"Longitud: {location.Longitude} \n\n" + $"Ahora puedes ver este punto en el mapa mediante el botón 'Mapa'.\n\n" + $"Si ves que el punto en el mapa no es muy exacto, puedes volver a marcar la coordenada para mejorar su exactitud.", Enums.RX.Helpers.RxAlertType.Success);
            }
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

    #endregion
}
