/*
 * Loads, filters, totals and exports expense records for a date range, choosing the data source
 * from the role stored in Preferences under "PreRolLogueado". "Jefe" and "Supervisor" users get a
 * collector selector filled once by ObtenerCobradores and read expenses created under their user
 * code, while any other role reads only the expenses of its own collector id. Period buttons,
 * manual date edits and the Buscar command all feed ObtenerReportesGastos, which refills
 * ListaGastos and recomputes SumaTotal. Two flags coordinate this: one stops date writes made by a
 * period button from being seen as manual edits, and the other stops overlapping loads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;

namespace JALRONO.ViewModels;

public partial class RptListaGastosViewModel : BaseViewModel
{
    private readonly GastoService _gastoService;
    private readonly CobradorService _cobradorService;
    private readonly RutaService _rutaService;
    private readonly IDocumentService _documentService;

    [ObservableProperty]
    private decimal sumaTotal;

    [ObservableProperty]
    private string periodo = "Hoy";

    [ObservableProperty]
    private DateTime fechaInicial = DateTime.Today;

    [ObservableProperty]
    private DateTime fechaFinal = DateTime.Today;

    [ObservableProperty]
    private CobradorModel cobradorSeleccionado;

    [ObservableProperty]
    private bool isVisibleCobradores;

    [ObservableProperty]
    private bool isFiltroExpandido;

    /// <summary>
    /// True only while SeleccionarPeriodo writes both dates, so the date change hooks leave Periodo
    /// as the chosen period instead of switching it to "Personalizado".
    /// </summary>
    private bool _sincronizandoPeriodo;
    /// <summary>
    /// Re-entrancy guard for ObtenerReportesGastos; it is cleared in that method's finally block,
    /// so a failed load does not block later ones.
    /// </summary>
    private bool _cargandoGastos;

    public bool IsFiltroColapsado => !IsFiltroExpandido;

    /// <summary>
    /// Maps the internal period key to localized text; any key other than the three listed,
    /// including "Personalizado", shows the custom-period label.
    /// </summary>
    public string PeriodoTexto => Periodo switch
    {
        "Hoy" => AppResources.Reportes_Periodo_Hoy,
        "Semana" => AppResources.Reportes_Periodo_Semana,
        "Mes" => AppResources.Reportes_Periodo_Mes,
        _ => AppResources.Reportes_Periodo_Personalizado
    };

    public ObservableCollection<GastoModel> ListaGastos { get; } = new();

    public ObservableCollection<CobradorModel> ListaCobradores { get; } = new();

    public RptListaGastosViewModel(GastoService gastoService, CobradorService cobradorService, RutaService rutaService, IDocumentService documentService)
    {
        _gastoService = gastoService;
        _cobradorService = cobradorService;
        _rutaService = rutaService;
        _documentService = documentService;
    }

    [RelayCommand]
    private async Task ComandoInicial()
    {
        try
        {
            Title = AppResources.Lista_detallada_de_gastos ?? "";
            var prerol = Preferences.Get("PreRolLogueado", "");

            if (prerol == "Jefe" || prerol == "Supervisor")
            {
                if (!ListaCobradores.Any())
                {
                    await ObtenerCobradores();
                }

                // If the collector request fails the list stays empty and the selector stays
                // hidden.
                IsVisibleCobradores = ListaCobradores.Any();
                CobradorSeleccionado ??= ListaCobradores.FirstOrDefault();
            }

            await ObtenerReportesGastos();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task SeleccionarPeriodo(string periodoElegido)
    {
        // Setting the flag before the writes keeps OnFechaInicialChanged and OnFechaFinalChanged
        // from overwriting Periodo with "Personalizado".
        _sincronizandoPeriodo = true;
        var (inicio, fin) = PeriodoReporteHelper.RangoPara(periodoElegido!);
        Periodo = periodoElegido;
        FechaInicial = inicio;
        FechaFinal = fin;
        // Raised explicitly because the generated setters only notify when the value changes, and
        // the view should still refresh when the new range equals the old one.
        OnPropertyChanged(nameof(FechaInicial));
        OnPropertyChanged(nameof(FechaFinal));
        _sincronizandoPeriodo = false;

        // Fixed periods reload at once, while "Personalizado" only opens the filter so the user
        // can pick dates and press Buscar.
        if (periodoElegido != "Personalizado")
        {
            await ObtenerReportesGastos();
        }
        else
        {
            IsFiltroExpandido = true;
        }
    }

    [RelayCommand]
    private async Task Buscar() => await ObtenerReportesGastos();

    [RelayCommand]
    private void ToggleFiltro() => IsFiltroExpandido = !IsFiltroExpandido;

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
            var prerol = Preferences.Get("PreRolLogueado", "");

            // Only "Jefe" may export; supervisors and collectors get the restricted-access alert.
            if (prerol != "Jefe")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "");
                return;
            }

            var codUser = Preferences.Get("PreCodUsuarioLogueado", "");
            string nombreReporte = "ReporteGastosRX.xlsx";

            await _documentService.CrearReporteGastosExcel(
                nombreReporte,
                codUser,
                FechaInicial,
                FechaFinal,
                CobradorSeleccionado?.IdCobrador,
                CobradorSeleccionado?.NombreCobrador);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private async Task ObtenerReportesGastos()
    {
        if (_cargandoGastos)
        {
            return;
        }

        _cargandoGastos = true;
        try
        {
            DialogService.ShowLoading(AppResources.Obteniendo_gastos__ ?? "");
            // Cleared before the role check so a failed request leaves an empty list and a zero
            // total rather than stale rows.
            if (ListaGastos.Any()) ListaGastos.Clear();

            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                string codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                var idCobrador = CobradorSeleccionado?.IdCobrador ?? -1;
                bool esSupervisor = Preferences.Get("PreRolLogueado", "") == "Supervisor";

                // Dates go to the service as yyyyMMdd strings, for example 5 March 2024 becomes
                // "20240305".
                var response = await _gastoService.ObtenerGastosPorFechasYCodigoUsuarioCreador(codUser,
                    FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                if (response.Success)
                {
                    if (idCobrador == -1)
                    {
                        var idsCobradoresAsignados = esSupervisor ? await ObtenerIdsCobradoresAsignados() : null;
                        // If the route lookup fails or returns no collectors, the id list is empty
                        // and every row is filtered out. Rows are shown with the highest IdGasto
                        // first.
                        foreach (var m in response.Data.Where(a => a.CodigoUsuarioCreador.Equals(codUser) && (idsCobradoresAsignados == null || idsCobradoresAsignados.Contains(a.IdCobrador))).OrderByDescending(a => a.IdGasto))
                        {
                            ListaGastos.Add(m);
                        }
                    }
                    else
                    {
                        // Picking one collector filters only by IdCobrador; the "Administrador"
                        // entry (id 0) keeps rows whose IdCobrador is 0.
                        foreach (var m in response.Data.Where(a => a.IdCobrador == idCobrador).OrderByDescending(b => b.IdGasto))
                        {
                            ListaGastos.Add(m);
                        }
                    }

                    if (ListaGastos.Count == 0)
                    {
                        // The loading overlay is hidden before the alert so it does not cover the
                        // message; the finally block hides it again.
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_tiene_gastos_registrados_como_jefe_en_el_rango_de_fechas_seleccionado ?? "");
                    }
                }
                else
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_tiene_gastos_registrados_como_jefe_en_el_rango_de_fechas_seleccionado ?? "");
                }
            }
            else
            {
                var idCobradorLogueado = Preferences.Get("PreIdCobradorLogueado", -1);

                var response = await _gastoService.ObtenerGastosPorFechasYIdCobrador(idCobradorLogueado,
                        FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                if (response.Success)
                {
                    foreach (var m in response.Data.OrderByDescending(b => b.IdGasto))
                    {
                        ListaGastos.Add(m);
                    }

                    if (ListaGastos.Count == 0)
                    {
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_se_encontraron_gastos_registrados_el_día_de_hoy ?? "");
                    }
                }
                else
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_se_encontraron_gastos_registrados_el_día_de_hoy ?? "");
                }
            }

            SumaTotal = ListaGastos.Sum(x => x.ValorGasto);
            // The filter panel opens when nothing was found so the user can change the range.
            IsFiltroExpandido = ListaGastos.Count == 0;
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            DialogService.HideLoading();
            _cargandoGastos = false;
        }
    }

    /// <summary>
    /// Returns the distinct positive collector ids on the supervisor's routes, for example routes
    /// with collectors 5, 5, 0 and 7 give [5, 7]. A failed or null result gives an empty list.
    /// </summary>
    private async Task<List<int>> ObtenerIdsCobradoresAsignados()
    {
        var idUsuario = Preferences.Get("PreIdUsuario", 0);
        var result = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuario);
        if (!result.Success || result.Data is null)
        {
            return [];
        }

        return result.Data
            .Where(r => r.IdCobrador > 0)
            .Select(r => r.IdCobrador)
            .Distinct()
            .ToList();
    }

    private async Task ObtenerCobradores()
    {
        var codUser = Preferences.Get("PreCodUsuarioLogueado", "");
        var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codUser);

        if (result.Success)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });
                var idsCobradores = await ObtenerIdsCobradoresAsignados();
                foreach (var c in result.Data.Where(c => idsCobradores.Contains(c.IdCobrador)))
                {
                    ListaCobradores.Add(c);
                }

                return;
            }

            ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });
            ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador ?? "", IdCobrador = 0 });
            foreach (var c in result.Data) ListaCobradores.Add(c);
        }
    }


    [RelayCommand]
    private async Task EliminarGasto(GastoModel miGasto)
    {
        var rol = Preferences.Get("PreRolLogueado", "");
        if (rol == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "");
            return;
        }

        try
        {
            // A missing preference falls back to DateTime.MinValue, which never blocks; a close
            // dated today or later blocks deletion.
            var ultimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue);
            if (ultimoCierre.Date >= DateTime.Now.Date)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "");
                return;
            }

            bool isOk = await Shell.Current.DisplayAlertAsync(AppResources.Eliminación_de_registro ?? "", AppResources.Seguro_deseas_eliminar_este_gasto_ ?? "", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");
            if (!isOk) return;

            var response = await _gastoService.EliminarGasto(miGasto);
            // The service message is shown whether or not deletion succeeded; the row and total
            // change only on success.
            await ShowMessageHelper.ShowMessage(response.Message);
            if (!response.Success) return;
            ListaGastos.Remove(miGasto);
            SumaTotal = ListaGastos.Sum(x => x.ValorGasto);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task IrAGastoView(GastoModel _gasto)
    {
        var rol = Preferences.Get("PreRolLogueado", "");
        if (rol == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "");
            return;
        }

        var ultimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue);
        if (ultimoCierre.Date >= DateTime.Now.Date)
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "");
            return;
        }

        // A "Cobrador" whose "PreRegistraGastos" preference is "N" may not open the expense form.
        if (rol == "Cobrador" && Preferences.Get("PreRegistraGastos", "") == "N")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Permiso_denegado_ ?? "", AppResources.Para_poder_registrar_gastos__debes_solicitar_al_administrador_que_te_habilite_el_permiso ?? "");
            return;
        }

        if (ultimoCierre.Date != DateTime.Now.Date)
        {
            // The target page receives the expense under the key "miGasto".
            Dictionary<string, object> param = new() { { "miGasto", _gasto } };
            await Shell.Current.GoToAsync("GastoView", true, param);
        }
        else
        {
            if (rol == "Jefe")
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "");
            else
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_cobrador ?? "");
        }
    }

    partial void OnPeriodoChanged(string value) => OnPropertyChanged(nameof(PeriodoTexto));

    /// <summary>
    /// Any date change not made by SeleccionarPeriodo marks the period as custom, which also
    /// refreshes PeriodoTexto through OnPeriodoChanged.
    /// </summary>
    partial void OnFechaInicialChanged(DateTime value)
    {
        if (!_sincronizandoPeriodo && Periodo != "Personalizado")
        {
            Periodo = "Personalizado";
        }
    }

    partial void OnFechaFinalChanged(DateTime value)
    {
        if (!_sincronizandoPeriodo && Periodo != "Personalizado")
        {
            Periodo = "Personalizado";
        }
    }

    /// <summary>
    /// IsFiltroColapsado is computed, so its change has to be raised by hand whenever
    /// IsFiltroExpandido changes.
    /// </summary>
    partial void OnIsFiltroExpandidoChanged(bool value) => OnPropertyChanged(nameof(IsFiltroColapsado));
}
