/*
 * Builds a client-list report: it loads the routes and clients the logged-in role may see, filters
 * and sorts the clients, shows their total balance and can export them to Excel. ComandoInicial
 * runs first. For Jefe and Supervisor roles it fills the route picker, then it loads the clients.
 * Later route changes reload the clients through OnRutaSeleccionadaChanged. Loading goes through
 * ObtenerClientes, whose shared flags merge overlapping requests into one rerun with the latest
 * route, and ConsultarClientes drops results that went stale during a service call. The role, user
 * code and ids all come from Preferences.
 */
namespace JALRONO.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;

public partial class RptListaClientesViewModel : BaseViewModel
{
    private ClienteService _clienteService;
    private RutaService _rutaService;
    private readonly IDocumentService _documentService;

    public ObservableCollection<ClienteModel> ListaClientes { get; } = new();
    public ObservableCollection<RutaModel> ListaRutas { get; } = new();
    
    [ObservableProperty]
    decimal sumaTotalSaldo;
    [ObservableProperty]
    RutaModel rutaSeleccionada;
    [ObservableProperty]
    bool isVisibleRutas;

    /// <summary>
    /// These flags coordinate reloads. _cargandoClientes marks a running load loop, _inicializando
    /// suppresses the route-change reload while ComandoInicial sets the selection, and
    /// _consultaPendiente records that another load was requested during the current one.
    /// </summary>
    private bool _cargandoClientes = false;
    private bool _inicializando = false;
    private bool _consultaPendiente = false;

    public RptListaClientesViewModel(ClienteService clienteService, RutaService rutaService, IDocumentService documentService)
    {
        _clienteService = clienteService;
        _rutaService = rutaService;
        _documentService = documentService;
    }

    [RelayCommand]
    private async Task ComandoInicial()
    {
        // Set first so that assigning RutaSeleccionada below does not start a second client load
        // through OnRutaSeleccionadaChanged.
        _inicializando = true;
        try
        {
            Title = AppResources.Lista_detallada_de_clientes ?? "";

            if(Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                // Routes are fetched only once; running the command again reuses the existing
                // list.
                if (!ListaRutas.Any())
                {
                    await ObtenerRutas();
                }

                IsVisibleRutas = ListaRutas.Any();

                RutaSeleccionada ??= ListaRutas.FirstOrDefault();
            }

            // Cleared before loading so that later selection changes reload normally; the finally
            // block repeats this when an exception skips this line.
            _inicializando = false;
            await ObtenerClientes();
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
    private async Task Informacion(string mensaje)
    {
        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
    }

    [RelayCommand]
    private async Task ExportarExcel()
    {
        try
        {
            //validacion de rol
            if (Preferences.Get("PreRolLogueado", "") != "Jefe")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            // Exports a snapshot of the clients currently shown, so the route filter is already
            // applied.
            var clientes = ListaClientes.ToList();

            await _documentService.CrearReporteClientesExcel("ReporteClientesRX.xlsx", clientes);

        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Every call marks a query as pending. If a loop is already running, the call returns and that
    /// loop reruns the query after its current pass. Example: two route changes during one query
    /// set the flag twice, the current pass sees it after its await and exits early, and a single
    /// extra pass runs with the latest route.
    /// </summary>
    private async Task ObtenerClientes()
    {
        _consultaPendiente = true;

        if (_cargandoClientes) return;

        _cargandoClientes = true;
        
        try
        {
            do
            {
                _consultaPendiente = false;
                await ConsultarClientes();
            }
            while (_consultaPendiente);
        }
        finally
        {
            _cargandoClientes = false;
        }
    }

    private async Task ConsultarClientes()
    {
        try
        {
            DialogService.ShowLoading(AppResources.Obteniendo_clientes__ ?? "", false);

            //validacion para limpiar lista
            if (ListaClientes.Any())
            {
                ListaClientes.Clear();
            }

            SumaTotalSaldo = 0;

            //Se obtienen los clientes de un usuario administrador
            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                string codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
                int idRuta = RutaSeleccionada?.IdRuta ?? -1;
                bool esSupervisor = Preferences.Get("PreRolLogueado", "") == "Supervisor";

                var rpt = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codUsuario);
                // A newer request arrived during the await, so these results are discarded and the
                // loop in ObtenerClientes queries again.
                if (_consultaPendiente) return;

                if (rpt.Success)
                {
                    // Only a Supervisor viewing all routes is limited to the collectors of their
                    // own routes. A Jefe viewing all routes gets every client, and a specific
                    // route is filtered by IdRuta alone. If the supervisor's routes can't be read,
                    // the empty list filters out every client.
                    List<int>? idsCobradoresAsignados = (esSupervisor && idRuta == -1)
                        ? await ObtenerIdsCobradoresAsignados()
                        : null;

                    if (_consultaPendiente) return;

                    var clientes = rpt.Data!
                        .Where(a => idsCobradoresAsignados == null || idsCobradoresAsignados.Contains(a.IdCobrador))
                        .Where(a => idRuta == -1 || a.IdRuta == idRuta)
                        .OrderBy(a => a.NombresCliente);

                    foreach (var item in clientes)
                    {
                        ListaClientes.Add(item);
                    }

                    if (!ListaClientes.Any())
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron clientes registrados", RxAlertType.Success);
                    }
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontraron clientes registrados", RxAlertType.Success);
                }
            }
            else //Se obtienen los clientes de un usuario no administrador
            {
                var codigoJefe = Preferences.Get("PreCodigoJefe", "");
                // Non-admin users see the clients of their Jefe's account that are assigned to
                // their own collector id.
                var _idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
                var rpt = await _clienteService.ObtenerClientesPorCodigoUsuarioCreador(codigoJefe);

                if (rpt.Success)
                {
                    var clientes = rpt.Data!.Where(a => a.IdCobrador == _idCobrador).OrderBy(a => a.NombresCliente);
                    
                    foreach (var item in clientes)
                    {
                        ListaClientes.Add(item);
                    }                
                    if (!ListaClientes.Any())
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron clientes registrados", RxAlertType.Success);
                    }  

                }else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontraron clientes registrados", RxAlertType.Success);
                }
            }
            
            // Skipped when a stale pass returns early; the next pass recomputes it.
            SumaTotalSaldo = ListaClientes.Sum(x => x.Saldo);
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
    /// Collects the distinct positive collector ids from the routes assigned to the logged-in
    /// supervisor, and returns an empty list when the call fails or has no data.
    /// </summary>
    private async Task<List<int>> ObtenerIdsCobradoresAsignados()
    {
        var idSupervisor = Preferences.Get("PreIdUsuario", 0);
        var rpt = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);

        if (!rpt.Success || rpt.Data == null)
            return new();

        return rpt.Data
            .Where(r => r.IdCobrador > 0)
            .Select(r => r.IdCobrador)
            .Distinct()
            .ToList();
    }

    private async Task ObtenerRutas()
    {
        BaseResponse<List<RutaModel>>? rpt;

        // Si es Supervisor filtra por su id, si es Jefe filtra por codigo
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            var idSupervisor = Preferences.Get("PreIdUsuario", 0);
            rpt = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);
        }
        else
        {
            var codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
            rpt = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codUsuario);
        }

        if (rpt.Success)
        {
            // Sentinel entry with IdRuta -1, which ConsultarClientes reads as no route filter. It
            // is added only on success, so a failed fetch leaves the list empty and the picker
            // hidden.
            ListaRutas.Add(new RutaModel { NombreRuta = AppResources.Ver_todo ?? "", IdRuta = -1 });

            foreach (var item in rpt.Data!.OrderBy(r => r.NombreRuta))
            {
                ListaRutas.Add(item);
            }
        }
    }

    /// <summary>
    /// Called by the generated RutaSeleccionada setter when the value changes. The reload is not
    /// awaited, and its exceptions are caught and shown inside ConsultarClientes.
    /// </summary>
    partial void OnRutaSeleccionadaChanged(RutaModel value)
    {
        if (_inicializando || value == null) return;
        _ = ObtenerClientes();
    }
}
