/*
 * Shows a loan portfolio balance report (active credits, current balance, amount at risk and
 * arrears buckets) for the logged-in role and, for Jefe or Supervisor, for a chosen route.
 * ComandoInicial must run first: it loads the routes once, preselects the first one and then
 * fetches the balance. After that, each change of RutaSeleccionada fetches again. Fetched values
 * are stored as decimal observable properties, and ExportarExcel converts them back to double for
 * the Excel file. Two flags coordinate the flow: _inicializando stops the route-change handler
 * from firing during setup, and _cargando stops fetches from overlapping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels;

public partial class RptBalanceCarteraViewModel : BaseViewModel
{
    private readonly ReportesService _reporteService;
    private readonly RutaService _rutaService;
    private readonly IDocumentService _documentService;

    /// <summary>
    /// When the route load succeeds, the first entry is a synthetic "see all" route with IdRuta -1
    /// and the real routes follow sorted by name. If the load fails, the list stays empty.
    /// </summary>
    public ObservableCollection<RutaModel> ListaRutas { get; } = [];


    //Guardamos los resultados de la consulta
    [ObservableProperty] RutaModel rutaSeleccionada = default!;
    [ObservableProperty] bool isVisibleRutas;

    [ObservableProperty] int totalCreditosActivos;
    [ObservableProperty] decimal saldoTotalCartera;

    [ObservableProperty] int creditosAlDia;
    [ObservableProperty] decimal saldoAlDia;

    [ObservableProperty] decimal saldoEnRiesgo;
    [ObservableProperty] double porcentajeEnRiesgo;

    [ObservableProperty] int creditos1a30;
    [ObservableProperty] decimal saldo1a30;

    [ObservableProperty] int creditos31a60;
    [ObservableProperty] decimal saldo31a60;

    [ObservableProperty] int creditos61a90;
    [ObservableProperty] decimal saldo61a90;

    [ObservableProperty] int creditosMas90;
    [ObservableProperty] decimal saldoMas90;

    /// <summary>
    /// True while ComandoInicial sets RutaSeleccionada, so OnRutaSeleccionadaChanged skips it and
    /// only the one explicit fetch runs.
    /// </summary>
    private bool _inicializando;
    /// <summary>
    /// Set while ObtenerBalanceCartera runs, so a second call made in the meantime returns without
    /// doing anything.
    /// </summary>
    private bool _cargando;

    public RptBalanceCarteraViewModel(ReportesService reporteService, RutaService rutaService, IDocumentService documentService)
    {
        _reporteService = reporteService;
        _rutaService = rutaService;
        _documentService = documentService;
    }

    [RelayCommand]
    private async Task ComandoInicial()
    {
        _inicializando = true;
        try
        {
            Title = AppResources.Reportes_BalanceCartera ?? "";

            // Cargar rutas solo para Jefe o Supervisor
            if (Preferences.Get("PreRolLogueado", "") == "Jefe" ||
                Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                // Routes are fetched only the first time; later runs of the command reuse the list
                // already loaded.
                if (!ListaRutas.Any())
                    await ObtenerRutas();

                // Mostrar selector de rutas si hay rutas disponibles
                IsVisibleRutas = ListaRutas.Any();

                // On the first run this picks the "see all" entry, whose IdRuta of -1 later makes
                // the query use no route filter.
                if (RutaSeleccionada == null)
                    RutaSeleccionada = ListaRutas.FirstOrDefault();

            }

            // Cleared before the fetch so later route changes trigger reloads; the finally block
            // clears it again if an exception skipped this line.
            _inicializando = false;

            await ObtenerBalanceCartera();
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
        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje);
    }

    [RelayCommand]
    private async Task ExportarExcel()
    {
        try
        {
            // Only Jefe may export; a Supervisor can view the report but gets an access-restricted
            // alert here.
            if (Preferences.Get("PreRolLogueado", "") != "Jefe")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "");
                return;
            }

            // Takes the values currently on screen, so if no fetch has succeeded the file contains
            // the default zeros.
            var reporte = new RptBalanceCarteraModel
            {
                TotalCreditosActivos = TotalCreditosActivos,
                SaldoTotalCartera = (double)SaldoTotalCartera,
                CreditosAlDia = CreditosAlDia,
                SaldoAlDia = (double)SaldoAlDia,
                SaldoEnRiesgo = (double)SaldoEnRiesgo,
                PorcentajeEnRiesgo = PorcentajeEnRiesgo,
                Creditos1a30 = Creditos1a30,
                Saldo1a30 = (double)Saldo1a30,
                Creditos31a60 = Creditos31a60,
                Saldo31a60 = (double)Saldo31a60,
                Creditos61a90 = Creditos61a90,
                Saldo61a90 = (double)Saldo61a90,
                CreditosMas90 = CreditosMas90,
                SaldoMas90 = (double)SaldoMas90

            };

            // Crear el archivo de Excel
            await _documentService.CrearReporteBalanceCarteraExcel("ReporteBalanceCarteraRX.xlsx", reporte, RutaSeleccionada?.NombreRuta);
        }
        catch (Exception exception)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(exception);
        }
    }

    private async Task ObtenerBalanceCartera()
    {
        // A call made during a fetch is dropped, not queued, so a route picked mid-fetch is not
        // loaded until another change occurs.
        if (_cargando) return;
        _cargando = true;

        try
        {
            DialogService.ShowLoading("Obteniendo balance de cartera...", false);

            var codUsuario = string.Empty;
            int? rutaId = null;
            int? idCobrador = null;
            int? idSupervisor = null;

            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
                // A route with IdRuta of 0 or less, or no route at all, gives null. For example,
                // "see all" (-1) becomes null, which means no route filter.
                rutaId = (RutaSeleccionada?.IdRuta is > 0 ? RutaSeleccionada.IdRuta : null);

                // A Supervisor viewing all routes sends their own PreIdUsuario as idSupervisor; a
                // Jefe leaves it null.
                if (Preferences.Get("PreRolLogueado", "") == "Supervisor" && !rutaId.HasValue)
                    idSupervisor = Preferences.Get("PreIdUsuario", 0);
            }
            else
            {
                // Any other role queries with the boss's code and its own collector id, falling
                // back to -1 when none is stored.
                codUsuario = Preferences.Get("PreCodigoJefe", "");
                idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
            }

            var resp = await _reporteService.ObtenerBalanceCartera(codUsuario, rutaId, idCobrador, idSupervisor);


            // When the call fails or returns no data, the properties keep their previous values
            // and only an alert is shown.
            if (resp.Success && resp.Data != null)
            {
                TotalCreditosActivos = resp.Data.TotalCreditosActivos;
                SaldoTotalCartera = (decimal)resp.Data.SaldoTotalCartera;

                CreditosAlDia = resp.Data.CreditosAlDia;
                SaldoAlDia = (decimal)resp.Data.SaldoAlDia;

                SaldoEnRiesgo = (decimal)resp.Data.SaldoEnRiesgo;
                PorcentajeEnRiesgo = resp.Data.PorcentajeEnRiesgo;

                Creditos1a30 = resp.Data.Creditos1a30;
                Saldo1a30 = (decimal)resp.Data.Saldo1a30;

                Creditos31a60 = resp.Data.Creditos31a60;
                Saldo31a60 = (decimal)resp.Data.Saldo31a60;

                Creditos61a90 = resp.Data.Creditos61a90;
                Saldo61a90 = (decimal)resp.Data.Saldo61a90;

                CreditosMas90 = resp.Data.CreditosMas90;
                SaldoMas90 = (decimal)resp.Data.SaldoMas90;
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontró información de balance de cartera");
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Runs on success and on failure, so the loading dialog always closes and fetching is
            // allowed again.
            DialogService.HideLoading();
            _cargando = false;
        }
    }

    private async Task ObtenerRutas()
    {
        //Si es supervisor debemos obtener las rutas de los cobradores que supervisa
        BaseResponse<List<RutaModel>> resp;
        // A Supervisor gets the routes found by their own PreIdUsuario; any other caller gets the
        // routes created under its user code.
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            int idSupervisorLogueado = Preferences.Get("PreIdUsuario", 0);
            resp = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisorLogueado);
        }
        else
        {
            string codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
            resp = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codUsuario);
        }

        if (resp.Success)
        {
            // Added before the sorted routes so that FirstOrDefault in ComandoInicial selects it.
            ListaRutas.Add(new RutaModel
            {
                NombreRuta = AppResources.Ver_todo ?? "",
                IdRuta = -1
            });

            foreach (var ruta in resp.Data.OrderBy(r => r.NombreRuta))
                ListaRutas.Add(ruta);
        }
    }

    partial void OnRutaSeleccionadaChanged(RutaModel value)
    {
        // Skips changes made during initialization and null selections.
        if (_inicializando || value == null) return;
        // Not awaited. ObtenerBalanceCartera catches its own exceptions and shows them, so nothing
        // is lost here.
        _ = ObtenerBalanceCartera();
    }
}
