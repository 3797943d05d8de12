/*
 * Loads a credit report for a chosen date range into an observable list with credit and insurance
 * totals, and offers commands to pick the period, search, export to Excel, open a credit for
 * editing or delete it. Every refresh goes through ObtenerReportesCreditos, which a flag keeps
 * from running twice at once. The role stored in Preferences decides the query: "Jefe" and
 * "Supervisor" query with their own user code and may filter by collector, while any other role
 * queries with its boss's code and sees only its own collector id. Supervisors are further limited
 * to collectors on routes they supervise. A second flag lets SeleccionarPeriodo set both dates
 * without the date handlers switching Periodo to "Personalizado".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace JALRONO.ViewModels;

public partial class RptListaCreditosViewModel : BaseViewModel
{
    #region Variables Globales
    /// <summary>
    /// Derived from IsFiltroExpandido, so its change notice is raised by hand in
    /// OnIsFiltroExpandidoChanged.
    /// </summary>
    public bool IsFiltroColapsado => !IsFiltroExpandido;

    readonly ReportesService _reporteService;
    readonly PrestamoService _prestamoService;
    readonly PagoService _pagoService;
    readonly ClienteService _clienteService;
    readonly CobradorService _cobradorService;
    readonly RutaService _rutaService;
    readonly IDocumentService _documentService;

    /// <summary>
    /// Maps the untranslated Periodo key to display text; "Personalizado" and any unknown key both
    /// fall to the custom-period text, and OnPeriodoChanged raises the notice for it.
    /// </summary>
    public string PeriodoTexto
        => Periodo switch
        {
            "Hoy" => AppResources.Reportes_Periodo_Hoy,
            "Semana" => AppResources.Reportes_Periodo_Semana,
            "Mes" => AppResources.Reportes_Periodo_Mes,
            _ => AppResources.Reportes_Periodo_Personalizado
        };

    #endregion

    #region Variables con respuesta

    /// <summary>
    /// Cleared and refilled on every load; the two totals below are recomputed from whatever it
    /// holds afterwards.
    /// </summary>
    public ObservableCollection<RptPrestamoModel> ListaRptPrestamos { get; } = [];
    [ObservableProperty]
    public partial decimal SumaTotalCreditos { get; set; }
    [ObservableProperty]
    public partial decimal SumaTotalSeguros { get; set; }
    /// <summary>
    /// Holds a fixed key ("Hoy", "Semana", "Mes", "Personalizado") that is compared as a plain
    /// string in several handlers.
    /// </summary>
    [ObservableProperty]
    public partial string Periodo { get; set; } = "Hoy";
    [ObservableProperty]
    public partial DateTime FechaInicial { get; set; } = DateTime.Today;
    [ObservableProperty]
    public partial DateTime FechaFinal { get; set; } = DateTime.Today;
    /// <summary>
    /// Filled once per instance; the entries with IdCobrador -1 ("see all") and 0 (administrator)
    /// are added here by ObtenerCobradores, not returned by the service.
    /// </summary>
    public ObservableCollection<CobradorModel> ListaCobradores { get; } = [];
    [ObservableProperty]
    public partial CobradorModel CobradorSeleccionado { get; set; }
    [ObservableProperty]
    public partial bool IsVisibleCobradores { get; set; }
    [ObservableProperty]
    public partial bool IsFiltroExpandido { get; set; }


    #endregion
    /// <summary>
    /// True only while SeleccionarPeriodo assigns both dates, so the date change handlers leave
    /// Periodo alone.
    /// </summary>
    private bool _sincronizandoPeriodo;

    /// <summary>
    /// Re-entry guard: a load requested while another is running returns at once and is not queued,
    /// so the later request's filters are not applied.
    /// </summary>
    private bool _cargandoCreditos;

    partial void OnPeriodoChanged(string value)
    {
        OnPropertyChanged(nameof(PeriodoTexto));
    }

    /// <summary>
    /// A manual date edit turns a preset into a custom range; for example with Periodo "Semana",
    /// changing FechaInicial sets Periodo to "Personalizado" and PeriodoTexto follows.
    /// </summary>
    partial void OnFechaInicialChanged(DateTime value)
    {
        if (! _sincronizandoPeriodo && Periodo != "Personalizado")
            Periodo = "Personalizado";
    }

    partial void OnFechaFinalChanged(DateTime value)
    {
        if (! _sincronizandoPeriodo && Periodo != "Personalizado")
            Periodo = "Personalizado";
    }

    partial void OnIsFiltroExpandidoChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFiltroColapsado));
    }

    #region Constructor
    public RptListaCreditosViewModel(ReportesService reporteService, PrestamoService prestamoService, PagoService pagoService, ClienteService clienteService, CobradorService cobradorService, RutaService rutaService, IDocumentService documentService)
    {
        _reporteService = reporteService;
        _prestamoService = prestamoService;
        _pagoService = pagoService;
        _clienteService = clienteService;
        _cobradorService = cobradorService;
        _rutaService = rutaService;
        _documentService = documentService;
    }
    #endregion

    #region Comandos
    /// <summary>
    /// Collectors are fetched only while the list is empty, so coming back to the page keeps the
    /// earlier list and selection.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        try
        {
            Title = AppResources.Lista_detallada_de_créditos ?? "";

            var rolLogueado = Preferences.Get("PreRolLogueado", "");
            if (rolLogueado == "Jefe" || rolLogueado == "Supervisor")
            {
                if (!ListaCobradores.Any())
                {
                    await ObtenerCobradores();
                }

                // The collector picker stays hidden when the fetch failed or returned nothing; the
                // selection then stays null and the load treats it as -1.
                IsVisibleCobradores = ListaCobradores.Any();

                if (CobradorSeleccionado == null)
                {
                    // The first entry is always the synthetic -1 item when the list was filled
                    // here, so the default selection shows all allowed collectors.
                    CobradorSeleccionado = ListaCobradores.FirstOrDefault();
                }
            }

            await ObtenerReportesCreditos();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Applies a preset range; for "Personalizado" it only opens the filter and leaves the search
    /// to Buscar.
    /// </summary>
    [RelayCommand]
    async Task SeleccionarPeriodo(string periodoElegido)
    {
        _sincronizandoPeriodo = true;

        var (fechaInicial, fechaFinal) = PeriodoReporteHelper.RangoPara(periodoElegido);

        Periodo = periodoElegido;
        FechaInicial = fechaInicial;
        FechaFinal = fechaFinal;

        // Raised explicitly because the generated setters send no notice when the new date equals
        // the old one.
        OnPropertyChanged(nameof(FechaInicial));  
        OnPropertyChanged(nameof(FechaFinal));    

        _sincronizandoPeriodo = false;

        // The flag is already cleared here, so later manual date edits again mark the period as
        // custom.
        if (periodoElegido != "Personalizado")
            await ObtenerReportesCreditos();
        else
            IsFiltroExpandido = true;
    }

    [RelayCommand]
    async Task Buscar()
    {
        await ObtenerReportesCreditos();
    }

    [RelayCommand]
    void ToggleFiltro()
    {
        IsFiltroExpandido = !IsFiltroExpandido;
    }

    [RelayCommand]
    async Task Informacion(string mensaje)
    {
        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
    }

    /// <summary>
    /// Only "Jefe" may export; the export receives the current dates and collector rather than the
    /// rows on screen.
    /// </summary>
    [RelayCommand]
    async Task ExportarExcel()
    {
        try
        {
            var rolLogueado = Preferences.Get("PreRolLogueado", "");
            if (rolLogueado != "Jefe")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            string codUser = Preferences.Get("PreCodUsuarioLogueado", "");

            // With no collector selected both the id and the name are passed as null.
            await _documentService.CrearReporteCreditosExcel("ReporteCreditosRX.xlsx", codUser, FechaInicial, FechaFinal, CobradorSeleccionado?.IdCobrador, CobradorSeleccionado?.NombreCobrador);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Supervisors are blocked; others may edit only when the last cash close was not today.
    /// </summary>
    [RelayCommand]
    async Task IrAEditarPrestamoView(RptPrestamoModel prestamo)
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
            return;
        }

        // The MinValue default means no close has been stored, which counts as not closed today.
        if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date != DateTime.Now.Date)
        {
            // Copies the report row into the model the edit page expects; the credit balance goes
            // into Saldo.
            var miPrestamo = new PrestamoModel
            {
                IdPrestamo = prestamo.IdPrestamo,
                IdCliente = prestamo.IdCliente,
                ModalidadPrestamo = prestamo.ModalidadPrestamo,
                FechaPrestamo = prestamo.FechaPrestamo,
                ValorPrestamo = prestamo.ValorPrestamo,
                Interes = prestamo.Interes,
                CantidadCuotasPrestamo = prestamo.CantidadCuotasPrestamo,
                CuotaPrestamo = prestamo.CuotaPrestamo,
                TotalPagarPrestamo = prestamo.TotalPagarPrestamo,
                EstadoPrestamo = prestamo.EstadoPrestamo,
                FechaLiquidacion = prestamo.FechaLiquidacion,
                TipoCobro = prestamo.TipoCobro,
                ValorCapital = prestamo.ValorCapital,
                FechaVencimiento = prestamo.FechaVencimiento,
                ProductoServicio = prestamo.ProductoServicio,
                ValorSeguro = prestamo.ValorSeguro,
                Saldo = prestamo.SaldoPrestamo
            };

            var navigationParameter = new Dictionary<string, object>
            {
                { "miPrestamo", miPrestamo }
            };

            // The edit page receives the model under the key "miPrestamo".
            await Shell.Current.GoToAsync($"PrestamoView", false, navigationParameter);
        }
        else
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
        }
    }

    /// <summary>
    /// Same role and cash-close checks as editing, plus a confirmation before the delete request.
    /// </summary>
    [RelayCommand]
    async Task EliminarPrestamo(RptPrestamoModel _prestamo)
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
            return;
        }

        try
        {
            if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date != DateTime.Now.Date)
            {
                DialogService.ShowLoading("Se están eliminando los datos del crédito y recalculando el saldo del cliente, un momento por favor..");

                // Only the id is sent; the service call needs nothing else from the row.
                var prestamo = new PrestamoModel { IdPrestamo = _prestamo.IdPrestamo };

                string mensajeConfirmacion = "Si eliminas este crédito también serán eliminados los pagos asociados, ten esto en cuenta por si tiene pagos registrados el día de hoy, en este caso debes esperar hasta realizar el cierre de caja para eliminarlo.\n\nNo quedará registro alguno de los pagos ni de este crédito.\n\n¿Realmente deseas eliminar el crédito?";

                var respuestaAlert = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", mensajeConfirmacion, AppResources.Si ?? "", AppResources.No ?? "");

                if (!respuestaAlert)
                {
                    // Hidden here for the cancel path; the finally block hides it again for every
                    // other exit.
                    DialogService.HideLoading();
                    return;
                }

                var response = await _prestamoService.EliminarPrestamoV2(prestamo);

                // On success other views learn the client's new balance through the messenger, and
                // the client list is flagged for a refresh.
                if (response.Success && response.Data != null)
                {
                    WeakReferenceMessenger.Default.Send(new SendClienteMessage(new ClienteModel
                    {
                        IdCliente = _prestamo.IdCliente,
                        NombresCliente = _prestamo.NombresCliente,
                        Saldo = response.Data.SaldoCliente
                    }));

                    Preferences.Set("PreRefrescarListaClientes", true);
                }

                // The service message is shown whether or not the delete succeeded, and the list
                // reloads either way.
                await RxAlertHelper.ShowAlertAsync("Eliminación", response.Message, RxAlertType.Success);

                await ObtenerReportesCreditos();
            }
            else
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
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

    #region Métodos

    /// <summary>
    /// Builds the list from the report service; dates are sent as eight digits (year, month, day)
    /// with no separators.
    /// </summary>
    private async Task ObtenerReportesCreditos()
    {
        if (_cargandoCreditos)
        {
            return;
        }

        _cargandoCreditos = true;

        try
        {
            DialogService.ShowLoading(AppResources.Obteniendo_créditos_por_fecha__ ?? "");

            if (ListaRptPrestamos.Any())
            {
                ListaRptPrestamos.Clear();
            }

            var rolLogueado = Preferences.Get("PreRolLogueado", "");

            if (rolLogueado == "Jefe" || rolLogueado == "Supervisor")
            {
                string codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                // A null selection is treated like the "see all" entry.
                int idCobrador = CobradorSeleccionado?.IdCobrador ?? -1;
                bool esSupervisor = rolLogueado == "Supervisor";

                var rptResponseJefe = await _reporteService.ObtenerRptPrestamos(codUser, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                if (rptResponseJefe.Success)
                {
                    // For "see all", a Jefe gets every row created under their code, while a
                    // Supervisor also needs the row's collector among the assigned ids; if the
                    // route lookup fails that list is empty and no rows pass.
                    if (idCobrador == -1)
                    {
                        List<int>? idsCobradoresAsignados = esSupervisor
                            ? await ObtenerIdsCobradoresAsignados()
                            : null;

                        var creditosParaMostrar = rptResponseJefe.Data
                            .Where(a => a.CodigoUsuarioCreador.Equals(codUser) &&
                                        (idsCobradoresAsignados == null || idsCobradoresAsignados.Contains(a.IdCobrador)))
                            .OrderByDescending(a => a.IdPrestamo);

                        foreach (var credito in creditosParaMostrar)
                        {
                            ListaRptPrestamos.Add(credito);
                        }
                    }
                    else
                    {
                        // A specific collector, including the administrator entry 0, must match
                        // the row's IdCobrador exactly.
                        var creditosParaMostrar = rptResponseJefe.Data
                            .Where(a => a.CodigoUsuarioCreador.Equals(codUser) && a.IdCobrador == idCobrador)
                            .OrderByDescending(a => a.IdPrestamo);

                        foreach (var credito in creditosParaMostrar)
                        {
                            ListaRptPrestamos.Add(credito);
                        }
                    }

                    if (!ListaRptPrestamos.Any())
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron registros para este rango de fechas", RxAlertType.Success);
                    }
                }
                else
                {
                    // A failed response is reported as having no credits in the range, and the
                    // list stays empty.
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No existen créditos entre las fechas seleccionadas", RxAlertType.Success);
                }
            }
            else
            {
                // Other roles query with the boss's code and see only rows for their own collector
                // id taken from Preferences.
                string codJefe = Preferences.Get("PreCodigoJefe", "");
                int _idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);

                var rptResponseCobrador = await _reporteService.ObtenerRptPrestamos(codJefe, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                if (rptResponseCobrador.Success)
                {
                    var creditosParaMostrar = rptResponseCobrador.Data
                        .Where(a => a.CodigoUsuarioCreador.Equals(codJefe) && a.IdCobrador == _idCobrador)
                        .OrderByDescending(a => a.IdPrestamo);

                    foreach (var credito in creditosParaMostrar)
                    {
                        ListaRptPrestamos.Add(credito);
                    }

                    if (!ListaRptPrestamos.Any())
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron registros para este rango de fechas", RxAlertType.Success);
                    }
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No existen créditos entre las fechas seleccionadas", RxAlertType.Success);
                }
            }

            // Totals come from the rows shown, so an empty or failed load leaves both at zero.
            SumaTotalCreditos = ListaRptPrestamos.Sum(x => x.ValorPrestamo);
            SumaTotalSeguros = ListaRptPrestamos.Sum(x => x.ValorSeguro);
            // The filter opens when nothing was found so the user can change the range straight
            // away.
            IsFiltroExpandido = !ListaRptPrestamos.Any();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            DialogService.HideLoading();
            // Reset in finally so an exception does not block every later load.
            _cargandoCreditos = false;
        }
    }

    /// <summary>
    /// Obtiene los cobradores asignados al supervisor actual, basándose en las rutas
    /// donde figura como supervisor. Si por algún error no se pueden obtener las rutas,
    /// retorna una lista vacía (el llamador decide qué hacer en ese caso).
    /// </summary>
    private async Task<List<int>> ObtenerIdsCobradoresAsignados()
    {
        // The supervisor id comes from Preferences with 0 as default. Ids of zero or below are
        // dropped and duplicates removed; for example routes with collectors 3, 3, 0 and 7 give
        // [3, 7].
        int idSupervisor = Preferences.Get("PreIdUsuario", 0);
        var rutasResponse = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);

        if (!rutasResponse.Success || rutasResponse.Data == null)
        {
            return new List<int>();
        }

        return rutasResponse.Data
            .Where(r => r.IdCobrador > 0)
            .Select(r => r.IdCobrador)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Appends to ListaCobradores without clearing, so callers run it only on an empty list; a
    /// failed fetch adds nothing.
    /// </summary>
    private async Task ObtenerCobradores()
    {
        string codUser = Preferences.Get("PreCodUsuarioLogueado", "");
        BaseResponse<List<CobradorModel>> result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codUser);
        if (result.Success)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                // A supervisor gets "see all" plus only the collectors on their routes, with no
                // administrator entry.
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });

                // El supervisor sólo puede ver/filtrar créditos por SUS propios cobradores asignados.
                List<int> idsCobradores = await ObtenerIdsCobradoresAsignados();

                var cobradoresDisponibles = result.Data
                    .Where(c => idsCobradores.Contains(c.IdCobrador));

                foreach (var item in cobradoresDisponibles)
                {
                    ListaCobradores.Add(item);
                }
            }
            else
            {
                // A Jefe gets "see all", the administrator entry with id 0, and every collector
                // returned for their code.
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador ?? "", IdCobrador = 0 });
                foreach (var item in result.Data)
                {
                    ListaCobradores.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Lowers the client's balance by the credit's balance, for example 1500 minus 400 gives 1100;
    /// errors are shown and not rethrown.
    /// </summary>
    private async Task ActualizarSaldoEnCliente(RptPrestamoModel miPrestamo)
    {
        try
        {
            decimal nuevoValorActualizado = miPrestamo.SaldoCliente - miPrestamo.SaldoPrestamo;
            var clienteUpdate = new ClienteModel
            {
                IdCliente = miPrestamo.IdCliente,
                Saldo = nuevoValorActualizado
            };
            await _clienteService.ActualizarSaldoEnCliente(clienteUpdate);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }
    #endregion
}
