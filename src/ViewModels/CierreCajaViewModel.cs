/*
 * Drives a cash-closing screen: it loads the people whose box can be viewed, fetches
 * backend-computed totals for a date range, and submits a cash closing. The signed-in role is read
 * from Preferences and changes each step. A collector ("Cobrador") sees only his own box. A
 * supervisor picks from his assigned collectors. A boss ("Jefe") picks "all", himself or a
 * collector, or works without a picker when he has no collectors. ComandoInicial fills the picker
 * and last-base panel and may call CalcultarTotales. CerrarCaja validates dates against the last
 * base, posts the closing, then reruns ComandoInicial to refresh the screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;

namespace JALRONO.ViewModels;

public partial class CierreCajaViewModel : BaseViewModel
{
    // Campos del resumen
    [ObservableProperty] private DateTime fechaInicial;
    [ObservableProperty] private DateTime fechaFinal;
    [ObservableProperty] private CobradorModel cobradorSeleccionado;
    [ObservableProperty] private string textoEstimadoCobrar;
    [ObservableProperty] private bool isVisibleEstimadoCobrar;
    [ObservableProperty] private decimal totalEstimadoCobrarHoy;
    [ObservableProperty] private decimal totalPrestamosPorFecha;
    [ObservableProperty] private decimal totalEfectivo;
    [ObservableProperty] private decimal totalTransferencia;
    [ObservableProperty] private decimal totalPagosPorFecha;
    [ObservableProperty] private decimal totalGastosPorFecha;
    [ObservableProperty] private decimal totalPagosInteresMoraPorFecha;
    [ObservableProperty] private decimal totalSeguros;
    [ObservableProperty] private decimal totalRecibido;
    [ObservableProperty] private decimal totalEntregado;
    [ObservableProperty] private bool isVisibleUltimoCierreCaja;
    [ObservableProperty] private bool isVisiblePickerCobradores;
    [ObservableProperty] private bool isVisibleBtnCerrarCaja;
    [ObservableProperty] private string tituloUltimaBase;
    /// <summary>
    /// Last base (initial box or last closing) shown in the header. ComandoInicial sets it from the
    /// API, and CalcultarTotales overwrites its value, date and type from the totals response,
    /// creating it if still null. CerrarCaja uses its own local copy instead.
    /// </summary>
    private BaseModel ultimaBase;
    [ObservableProperty] private decimal valorUltimaBase;
    [ObservableProperty] private string fechaUltimaBase;
    [ObservableProperty] private decimal totalNuevaCaja;
    [ObservableProperty] private bool isVisibleCierreDeCaja;
    private decimal totalLiquidado;
    [ObservableProperty] private string nombreMenu;
    /// <summary>
    /// Read once in the constructor and used by CerrarCaja to fetch the boss's own base.
    /// ConsultarEstimadoCobrar declares a local of the same name that hides this field.
    /// </summary>
    private string codUser;
    public ObservableCollection<CobradorModel> ListaCobradores { get; }
    // Campos
    private BaseService _baseService;
    private CobradorService _cobradorService;
    private PrestamoService _prestamoService;
    private PagoService _pagoService;
    private GastoService _gastoService;
    private ReportesService _reporteService;
    private RutaService _rutaService;
    private MovimientoCajaService _movimientoCajaService;
    private CierreCajaService _cierreCajaService;
    /// <summary>
    /// Running totals for the local new-box formula in CalcularNuevaCaja. LimpiarValoresTotales
    /// resets all of them to zero.
    /// </summary>
    decimal _cajaInicial, _totalPretamosDia, _totalPagosDia, _totalPagosInteresMora,
                        _totalSeguros, _totalGastosDia, _totalEntradasCaja, _totalSalidasCaja, _totalNuevaCaja;
    public CierreCajaViewModel(BaseService baseService, CobradorService cobradorService, PrestamoService prestamoService,
                              PagoService pagoService, GastoService gastoService, ReportesService reportesService,
                              RutaService rutaService, MovimientoCajaService movimientoCajaService, CierreCajaService cierreCajaService)
    {
        FechaInicial = DateTime.Today;
        FechaFinal = DateTime.Today;
        codUser = Preferences.Get("PreCodUsuarioLogueado", "");
        ListaCobradores = [];
        IsVisiblePickerCobradores = true;
        IsVisibleCierreDeCaja = true;
        // A boss gets the cash administration menu title; every other role gets the closing
        // history title.
        NombreMenu = Preferences.Get("PreRolLogueado", "") == "Jefe" ? AppResources.ADMINISTRACIÓN_DE_CAJA : AppResources.HISTORIAL_DE_CIERRES_DE_CAJA;
        // Titulo de la vista
        Title = AppResources.CierreDeCaja;
        // inicialización de servicios
        _baseService = baseService;
        _cobradorService = cobradorService;
        _prestamoService = prestamoService;
        _pagoService = pagoService;
        _gastoService = gastoService;
        _reporteService = reportesService;
        _rutaService = rutaService;
        _movimientoCajaService = movimientoCajaService;
        _cierreCajaService = cierreCajaService;
    }

    /// <summary>
    /// Called by the toolkit-generated setter each time the picker selection changes. It wipes the
    /// previous person's totals so they are never shown under the new selection until totals are
    /// recalculated.
    /// </summary>
    partial void OnCobradorSeleccionadoChanged(CobradorModel value)
    {
        LimpiarValoresTotalesCommand.Execute(null);
    }

    [RelayCommand]
    async Task ComandoInicial()
    {
        try
        {
            // Resets totals and visibility flags before reloading, so values from an earlier load
            // do not stay on screen while the API calls run.
            LimpiarValoresTotalesCommand.Execute(null);
            // Si es un AGENTE de cobros, solamente calcular los totales
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
            {
                IsVisiblePickerCobradores = false;
                int idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);

                // A collector's box is looked up by his own collector id. The -1 default applies
                // when no id was stored.
                BaseResponse<BaseModel> apiBaseResponse = await _baseService.ObtenerUltimaBasePorIdCobrador(idCobrador);

                if (apiBaseResponse.Success)
                {
                    IsVisibleUltimoCierreCaja = true;
                    ultimaBase = apiBaseResponse.Data;

                    // The header title depends on the base type: "INICIAL" means the box was just
                    // opened; any other type is treated as a previous closing.
                    if (ultimaBase.TipoBase.Equals("INICIAL"))
                    {
                        // Es Caja Inicial
                        TituloUltimaBase = AppResources.TU_CAJA_INICIAL_ES;
                        ValorUltimaBase = ultimaBase.ValorBase;
                        FechaUltimaBase = " " + AppResources.EL + " " + ultimaBase.FechaBaseEdited;
                    }
                    else
                    {
                        // No es Caja Inicial
                        TituloUltimaBase = AppResources.TU_ÚLTIMO_CIERRE_DE_CAJA;
                        ValorUltimaBase = ultimaBase.ValorBase;
                        FechaUltimaBase = " " + AppResources.EL + " " + ultimaBase.FechaBaseEdited;

                        // A closing dated now or later hides the closing section. CalcultarTotales
                        // clears and recomputes this flag, so this value only holds if that call
                        // returns early.
                        if (ultimaBase.FechaBase >= DateTime.Now)
                        {
                            IsVisibleCierreDeCaja = false;
                        }
                    }

                    await CalcultarTotales();
                }
                else
                {
                    IsVisibleUltimoCierreCaja = false;
                    IsVisibleCierreDeCaja = false;
                    await RxAlertHelper.ShowAlertAsync(
                        title: AppResources.Alerta,
                        message: AppResources.Para_calcular_los_totales_por_fecha__tu_jefe_debe_registrarte_la_caja_inicial_desde_su_cuenta_ingresando_por_el_menú__Administración_de_caja_,
                        type: RxAlertType.Success);
                }
                // Collectors stop here; picker loading below applies only to bosses and
                // supervisors.
                return;
            }

            if (ListaCobradores.Any())
            {
                // Emptied before refilling so a repeated ComandoInicial, such as the one after a
                // closing, does not duplicate entries.
                ListaCobradores.Clear();
            }

            // Consumir la cuenta del jefe, revisar si tiene cobradores o no.
            string _codUser = Preferences.Get("PreCodUsuarioLogueado", "");
            // A failed response is read as "this boss has no collectors" and leads to the
            // no-picker branch below.
            var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(_codUser);

            // Si tiene cobradores asignados
            if (result.Success)
            {
                // Si es un Supervisor, filtramos la consulta solamente a los cobradores que el tiene asignados
                if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    // Consumir la ruta por codigo de jefe
                    List<int> idsCobradores = await ObtenerIdsCobradoresAsignados();

                    // Filtrar en memoria y agregar a la UI
                    // result.Data ya no es nulo aquí porque result.Success es true
                    var cobradoresFiltrados = result.Data.Where(c => idsCobradores.Contains(c.IdCobrador));

                    // A supervisor's list holds only collectors that appear in both the boss's
                    // list and his own routes, with no "all" or administrator entries.
                    foreach (var cobrador in cobradoresFiltrados)
                    {
                        ListaCobradores.Add(cobrador);
                    }
                }
                else
                {
                    // Si no es Supervisor, es Jefe
                    ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo, IdCobrador = -1 });
                    // Sentinel entries: -1 means all people combined and 0 means the boss's own
                    // box. CalcultarTotales, ConsultarEstimadoCobrar and CerrarCaja branch on
                    // these ids.
                    ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador, IdCobrador = 0 });
                    foreach (var cobrador in result.Data)
                    {
                        ListaCobradores.Add(cobrador);
                        IsVisiblePickerCobradores = true;
                    }
                }
                // With a picker, the last-base panel and closing section stay hidden until a
                // person is chosen and totals are calculated.
                IsVisibleUltimoCierreCaja = false;
                IsVisibleCierreDeCaja = false;
            }
            // Si no tienen cobradores
            else
            {
                IsVisibleUltimoCierreCaja = true;
                IsVisiblePickerCobradores = false;

                // Without collectors, the boss's own box is found by the creator user code, not by
                // a collector id.
                BaseResponse<BaseModel> apiBaseResponse = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(_codUser);

                if (apiBaseResponse.Success)
                {

                    IsVisibleUltimoCierreCaja = true;
                    ultimaBase = apiBaseResponse.Data;

                    if (ultimaBase.TipoBase.Equals("INICIAL"))
                    {
                        // Es Caja Inicial
                        TituloUltimaBase = AppResources.TU_CAJA_INICIAL_ES;
                        ValorUltimaBase = ultimaBase.ValorBase;
                        FechaUltimaBase = " " + AppResources.EL + " " + ultimaBase.FechaBaseEdited;
                    }
                    else
                    {
                        // No es Caja Inicial
                        TituloUltimaBase = AppResources.TU_ÚLTIMO_CIERRE_DE_CAJA;
                        ValorUltimaBase = ultimaBase.ValorBase;
                        FechaUltimaBase = " " + AppResources.EL + " " + ultimaBase.FechaBaseEdited;

                        if (ultimaBase.FechaBase >= DateTime.Now)
                        {
                            IsVisibleCierreDeCaja = false;
                        }
                    }

                    await CalcultarTotales();
                }
                else
                {
                    // With no base registered there is nothing to close, so both panels stay
                    // hidden and no totals are calculated.
                    IsVisibleUltimoCierreCaja = false;
                    IsVisibleCierreDeCaja = false;
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception from the API calls ends here and is shown to the user; the command
            // itself does not throw.
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    async Task CalcultarTotales()
    {
        // Limpiar los valores de la vista antes de calcular
        LimpiarValoresTotalesCommand.Execute(null);

        // Cargando mostrar la vista
        if (FechaInicial.Date == DateTime.Now.Date)
            DialogService.ShowLoading(AppResources.Se_están_calculando_los_totales_del_día__un_momento_por_favor__);
        else
            DialogService.ShowLoading(AppResources.Se_están_calculando_los_totales_del_rango_de_fechas_seleccionada__un_momento_por_favor__);

        try
        {
            // An inverted range is not sent to the API. Both dates are reset to today and the user
            // is told why, e.g. start 12th with end 10th gives both today.
            if (FechaInicial > FechaFinal)
            {
                FechaInicial = DateTime.Today;
                FechaFinal = DateTime.Today;
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync(
                            title: AppResources.Alerta,
                            message: AppResources.La_fecha_inicial_no_puede_ser_mayor_a_la_fecha_final,
                            type: RxAlertType.Success);
                return;
            }

            string rolLogueado = Preferences.Get("PreRolLogueado", "");
            bool esAgenteDeCobro = rolLogueado == "Cobrador";

            // Validaciones de UI (Solo si es jefe/supervisor y no tiene cobradores asignados)
            if (!esAgenteDeCobro && IsVisiblePickerCobradores && CobradorSeleccionado == null)
            {
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync(
                                    title: AppResources.Alerta,
                                    message: AppResources.Debes_seleccionar_una_persona_de_la_lista,
                                    type: RxAlertType.Success);
                return;
            }

            // SECCIÓN DE VENTAS ESTIMADAS (Ruta Diaria)

            await ConsultarEstimadoCobrar();

            // PREPARAR PARÁMETROS PARA LA API

            // codUser: Jefe para administración, Código del Jefe para agentes de cobro
            string paramCodUser = esAgenteDeCobro
                ? Preferences.Get("PreCodigoJefe", "")
                : Preferences.Get("PreCodUsuarioLogueado", "");

            // idCobrador: -1 (General), 0 (Administrador/Jefe), o ID del cobrador real
            int paramIdCobrador;
            // Collector: own stored id. Picker: selected id, which may be -1 or 0. Boss without
            // picker: 0 for his own box.
            if (esAgenteDeCobro)
            {
                paramIdCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
            }
            else if (IsVisiblePickerCobradores)
            {
                paramIdCobrador = CobradorSeleccionado.IdCobrador;
            }
            else
            {
                paramIdCobrador = 0; // Jefe operando sin cobradores
            }

            var apiTotalesXCobrador = await _cierreCajaService.CalcularCierreCaja(
                                        rolLogueado,
                                        paramCodUser,
                                        paramIdCobrador,
                                        FechaInicial.Date,
                                        FechaFinal.Date);

            // PROCESAR ERROR (Si el backend responde 400/404 o si Data viene nula)
            if (apiTotalesXCobrador == null || !apiTotalesXCobrador.Success || apiTotalesXCobrador.Data == null)
            {
                DialogService.HideLoading();

                // Mensaje personalizado según el rol y el cobrador consultado
                string mensajeError = (!esAgenteDeCobro && paramIdCobrador > 0)
                    ? AppResources.Para_ver_los_movimientos_por_fecha_del_cobrador__primero_debes_registrar_la_caja_inicial_del_cobrador_ingresando_por_el_menú__Administración_de_caja_
                    : AppResources.Para_calcular_los_totales_por_fecha__tu_jefe_debe_registrarte_la_caja_inicial_desde_su_cuenta_ingresando_por_el_menú__Administración_de_caja_;

                await RxAlertHelper.ShowAlertAsync(
                                    title: AppResources.Alerta,
                                    message: mensajeError,
                                    type: RxAlertType.Success);
                return;
            }

            // SI NO SE PROCESA EL ERROR, ASIGNAR LOS DATOS DE LA RESPUESTA
            var dataTotales = apiTotalesXCobrador.Data;

            // With the "all" entry (-1) there is no single box, so the last-base panel stays
            // hidden as LimpiarValoresTotales left it and the closing flags are not set.
            if (paramIdCobrador != -1)
            {
                // Asumiendo que el backend ya trajo la última base (hoy o anterior)

                if (ultimaBase == null) ultimaBase = new BaseModel();
                // The header is rebuilt from the totals response, so it matches the range just
                // calculated rather than what ComandoInicial loaded.
                ultimaBase.ValorBase = dataTotales.CajaInicial;
                ultimaBase.FechaBase = dataTotales.FechaUltimaBase;
                ultimaBase.TipoBase = dataTotales.TipoUltimaBase;

                // Configurar la UI (Visual)
                TituloUltimaBase = (ultimaBase.TipoBase == "INICIAL") ? AppResources.TU_CAJA_INICIAL_ES : AppResources.TU_ÚLTIMO_CIERRE_DE_CAJA;
                ValorUltimaBase = dataTotales.CajaInicial;
                FechaUltimaBase = " " + AppResources.EL + " " + ultimaBase.FechaBaseEdited;

                IsVisibleUltimoCierreCaja = true;

                // Closing is offered when the box is still initial or the last closing is before
                // the start date. Example: last closing on the 10th with start date the 11th shows
                // it; a start date of the 10th hides it.
                IsVisibleCierreDeCaja =
                                       ultimaBase.TipoBase == "INICIAL" ||
                                       ultimaBase.FechaBase.Date < FechaInicial.Date;


                // Only set to true here. LimpiarValoresTotales does not reset it, so it stays
                // visible once any single-box calculation succeeds.
                IsVisibleBtnCerrarCaja = true;

            }

            // Asignar Todos los Totales
            TotalPrestamosPorFecha = dataTotales.TotalPrestamos;
            TotalPagosPorFecha = dataTotales.TotalPagos;
            TotalGastosPorFecha = dataTotales.TotalGastos;
            TotalPagosInteresMoraPorFecha = dataTotales.TotalPagosInteresMora;
            TotalSeguros = dataTotales.TotalSeguros;
            TotalRecibido = dataTotales.TotalEntradasCaja;
            TotalEntregado = dataTotales.TotalSalidasCaja;
            TotalEfectivo = dataTotales.TotalEfectivo;
            TotalTransferencia = dataTotales.TotalTransferencia;
            TotalNuevaCaja = dataTotales.TotalNuevaCaja;
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Runs on every path, including the early returns that already hid the loading dialog.
            DialogService.HideLoading();
        }
    }
    /// <summary>
    /// Derives the new box from the base and the private running totals. Example: base 100, in 50,
    /// out 20, loans 80, payments 60, expenses 10, late interest 5, insurance 3 gives
    /// 100+50-20-80+60-10+5+3 = 108. It reads ultimaBase.ValorBase, so ultimaBase must be set
    /// first.
    /// </summary>
    private void CalcularNuevaCaja()
    {
        // Calcular la caja inicial+entradas-salidas-prestamos+pagos-gastos+pagosInteresMora+pagosSeguros
        _cajaInicial = ultimaBase.ValorBase;
        _totalNuevaCaja = _cajaInicial +
                          _totalEntradasCaja -
                          _totalSalidasCaja -
                          _totalPretamosDia +
                          _totalPagosDia -
                          _totalGastosDia +
                          _totalPagosInteresMora +
                          _totalSeguros;

        TotalNuevaCaja = _totalNuevaCaja;
    }
    // Método auxiliar para mostrar el mensaje correcto según el motivo del rechazo
    private async Task MostrarRechazoDelCierre(CierreGuardadoModel rechazo, bool esJefe, int idCobrador)
    {
        // A null rejection, or one without a code, cannot be matched to a reason, so a generic
        // error is shown.
        if (rechazo?.Codigo == null)
        {
            // Error genérico por si el servidor mandó algo corrupto
            await RxAlertHelper.ShowAlertAsync(
                                title: AppResources.Alerta,
                                message: AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_,
                                type: RxAlertType.Success);
            return;
        }

        // Today stands in when the server sends no expected date. This value is used only by the
        // two date messages below.
        DateTime fechaProtegida = rechazo.FechaEsperada ?? DateTime.Today;

        switch (rechazo.Codigo)
        {
            // The text here is the same as in CerrarCaja's local date check, with the support line
            // read from Preferences.
            case "CIERRE_YA_EXISTE":
                string tituloCierreExistente = "!UPS!";
                string mensajeCierreExistente = "Ya se realizó un cierre de caja en una fecha anterior a alguna de las fechas seleccionadas.\n\nNo es permitido volver a cerrar caja sobre una fecha igual o anterior a la fecha del último cierre de caja.\n\nEn caso de que lo necesites desde la licencia de jefe se pueden eliminar los cierres de caja ingresando en el menú 'ADMINISTRACIÓN DE CAJA', también puedes escribirnos al whatsapp de soporte " + Preferences.Get("PreLineaSoporte", "") + " y te ayudaremos con cualquier inquietud que tengas.";
                await RxAlertHelper.ShowAlertAsync(
                                    title: tituloCierreExistente,
                                    message: $"{mensajeCierreExistente}",
                                    type: RxAlertType.Success);
                break;
            case "FECHA_INICIAL_DEBE_SER_EXACTA":
                await RxAlertHelper.ShowAlertAsync(
                                    title: AppResources.Alerta,
                                    message: $"Para realizar el cierre de caja, la 'Fecha Inicial', debe ser {fechaProtegida}, para que el sistema calcule todos los movimientos realizados hasta hoy.",
                                    type: RxAlertType.Success);
                break;
            case "FECHA_INICIAL_DEBE_SER_SIGUIENTE":
                await RxAlertHelper.ShowAlertAsync(
                                    title: AppResources.Alerta,
                                    message: $"Para realizar el cierre de caja, la 'Fecha Inicial', debe ser {fechaProtegida}, un día después del último cierre de caja, para que el sistema calcule todos los movimientos realizados hasta hoy.",
                                    type: RxAlertType.Success);
                break;
            case "CAJA_INICIAL_NO_REGISTRADA":
                // Same choice as in CalcultarTotales: a boss closing a specific collector (id
                // above 0) is told to register that collector's initial box.
                string msg = (esJefe && idCobrador > 0)
                    ? AppResources.Para_ver_los_movimientos_por_fecha_del_cobrador__primero_debes_registrar_la_caja_inicial_del_cobrador_ingresando_por_el_menú__Administración_de_caja_
                    : AppResources.Para_calcular_los_totales_por_fecha__tu_jefe_debe_registrarte_la_caja_inicial_desde_su_cuenta_ingresando_por_el_menú__Administración_de_caja_;
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, msg, RxAlertType.Success);
                break;
            default:
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Ocurrió_un_error_inesperado__Por_favor__intenta_nuevamente_o_contacta_al_soporte_técnico_, RxAlertType.Success);
                break;
        }
    }

    [RelayCommand]
    async Task CerrarCaja()
    {
        // Supervisors can view totals but cannot close a box; they are rejected before any API
        // call.
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                    title: AppResources.Acceso_Restringido_,
                    message: AppResources.No_tienes_permiso_para_usar_esta_funcionalidad,
                    type: RxAlertType.Success);
            return;
        }

        try
        {
            BaseResponse<BaseModel> apiBaseResponse = new BaseResponse<BaseModel>();
            // This local hides the ultimaBase field, so the checks below use a fresh fetch and
            // leave the header field unchanged.
            BaseModel ultimaBase = new BaseModel();

            if (Preferences.Get("PreRolLogueado", "") == "Jefe")
            {
                if (ListaCobradores.Any())
                {
                    // Selected id 0 is the boss's own box, fetched by creator code; any other id
                    // is fetched as a collector's box.
                    if (CobradorSeleccionado.IdCobrador == 0)
                    {
                        apiBaseResponse = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
                    }
                    else
                    {
                        apiBaseResponse = await _baseService.ObtenerUltimaBasePorIdCobrador(CobradorSeleccionado.IdCobrador);
                    }
                }
                else
                {
                    apiBaseResponse = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
                }
            }
            else
            {
                // Any role other than boss and supervisor, such as a collector, closes his own box
                // by his stored collector id.
                apiBaseResponse = await _baseService.ObtenerUltimaBasePorIdCobrador(Preferences.Get("PreIdCobradorLogueado", -1));
            }

            ultimaBase = apiBaseResponse.Data;

            // After a real closing, the range must start after that closing date. Example: last
            // closing on the 10th rejects a start date of the 10th or earlier; the 11th passes on
            // to the next check.
            if (ultimaBase.TipoBase != "INICIAL" && (ultimaBase.FechaBase >= FechaFinal.Date || ultimaBase.FechaBase >= FechaInicial.Date))
            {
                string tituloCierreExistente = "!UPS!";
                string mensajeCierreExistente = "Ya se realizó un cierre de caja en una fecha anterior a alguna de las fechas seleccionadas.\n\nNo es permitido volver a cerrar caja sobre una fecha igual o anterior a la fecha del último cierre de caja.\n\nEn caso de que lo necesites desde la licencia de jefe se pueden eliminar los cierres de caja ingresando en el menú 'ADMINISTRACIÓN DE CAJA', también puedes escribirnos al whatsapp de soporte "+ Preferences.Get("PreLineaSoporte", "") +" y te ayudaremos con cualquier inquietud que tengas.";
                await RxAlertHelper.ShowAlertAsync(
                                    title: tituloCierreExistente,
                                    message: $"{mensajeCierreExistente}",
                                    type: RxAlertType.Success);
                return;
            }

            // An initial box must be closed from its own date. Example: a box opened on the 5th
            // needs a start date of the 5th, so every movement since opening is counted.
            if (ultimaBase.TipoBase.Equals("INICIAL"))
            {
                // Comparar con la última base no final
                if (FechaInicial.Date != ultimaBase.FechaBase)
                {
                    await RxAlertHelper.ShowAlertAsync(
                                        title: AppResources.Alerta,
                                        message: $"Para realizar el cierre de caja, la 'Fecha Inicial', debe ser {ultimaBase.FechaBase}, para que el sistema calcule todos los movimientos realizados hasta hoy.",
                                        type: RxAlertType.Success);
                    return;
                }
            }
            else
            {
                // Fechas válidas (Igual o 1 día después)
                if (FechaInicial.Date > ultimaBase.FechaBase.AddDays(1))
                {
                    await RxAlertHelper.ShowAlertAsync(
                                        title: AppResources.Alerta,
                                        message: $"Para realizar el cierre de caja, la 'Fecha Inicial', debe ser {ultimaBase.FechaBase.AddDays(1)}, un día después del último cierre de caja, para que el sistema calcule todos los movimientos realizados hasta hoy.",
                                        type: RxAlertType.Success);
                    return;
                }
            }

            // The closing is only sent after the user confirms with the "yes" button.
            bool result = await Shell.Current.DisplayAlertAsync(
                AppResources.Realmente_deseas_cerrar_caja_,
                AppResources.MensajeCierreCaja,
                AppResources.Si,
                AppResources.No);

            if (!result) return;

            // Determinar parámetros de roles
            string rolLogueado = Preferences.Get("PreRolLogueado", "");
            bool esJefe = rolLogueado == "Jefe";

            // Datos del actor real (Cobrador/Supervisor/Jefe)
            string paramCodUser = esJefe ? Preferences.Get("PreCodUsuarioLogueado", "") : Preferences.Get("PreCodigoJefe", "");
            // A boss with a picker closes the selected person, and a boss without one closes his
            // own box (0). Other roles close their own collector id.
            int idCobradorACerrar = esJefe ? (ListaCobradores.Any() ? CobradorSeleccionado.IdCobrador : 0) : Preferences.Get("PreIdCobradorLogueado", -1);

            // LLAMAR AL MACRO-ENDPOINT (1 SOLA PETICIÓN)

            BaseResponse<CierreGuardadoModel> response = await _cierreCajaService.CrearBaseV2(
                rolLogueado,
                paramCodUser,
                idCobradorACerrar,
                FechaInicial.Date,
                FechaFinal.Date
            );

            // MANEJO DE RESPUESTA
            if (response == null || !response.Success)
            {
                // Pasamos "response?.Data" porque ese objeto trae el motivo del rechazo
                await MostrarRechazoDelCierre(response?.Data, esJefe, idCobradorACerrar);
                return;
            }

            // The new closing date is kept locally for later reads, as the signed-in user's own (the login reads it from
            // the user's own box): a boss who closes a collector's box keeps his own.
            if (!esJefe || idCobradorACerrar == 0)
                Preferences.Set("PreFechaUltimoCierreDeCaja", response.Data.FechaBase);

            await RxAlertHelper.ShowAlertAsync(
                title: AppResources.Confirmación,
                message: response.Message,
                type: RxAlertType.Success);

            // Reloads the picker, last base and totals so the screen shows the closing just saved.
            await ComandoInicial();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private async Task ConsultarEstimadoCobrar()
    {
        try
        {
            // Set before the API calls. LimpiarValoresTotales hides it again on the next clear.
            IsVisibleEstimadoCobrar = true;
            var rolUser = Preferences.Get("PreRolLogueado", "");

            // Collectors query under their boss's code; bosses and supervisors use their own.
            var codUser = rolUser != "Cobrador"
                            ? Preferences.Get("PreCodUsuarioLogueado", "") // Jefe o Supervisor
                            : Preferences.Get("PreCodigoJefe", ""); // Cobrador

            // Formatted as year-month-day and always today, whatever date range is selected.
            var fechaHoy = DateTime.Now.Date.ToString("yyyy-MM-dd");
            if (rolUser != "Cobrador")
            {
                if (IsVisiblePickerCobradores)
                {
                    // Estimado General
                    if (CobradorSeleccionado.IdCobrador == -1)
                    {
                        // The "all" entry asks for one combined estimate for the whole account.
                        var apiResponse = await _reporteService.ObtenerValorEstimadoCobrarGeneral(codUser, fechaHoy);
                        TextoEstimadoCobrar = AppResources.Estimado_general_a_cobrar_hoy_;
                        TotalEstimadoCobrarHoy = apiResponse.Data.ValorACobrar;
                    }
                    // Estimado por Jefe
                    else if (CobradorSeleccionado.IdCobrador == 0)
                    {
                        var apiRespRutasCodUser = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codUser);
                        int idRuta = 0;
                        decimal valorCobrarJefe = default;
                        // Sums the estimates of the routes with no collector (IdCobrador 0), which
                        // are the boss's own. Example: two such routes estimating 30 and 20 give
                        // 50; no such routes give 0.
                        foreach (var rCobroJefe in apiRespRutasCodUser.Data.Where(a => a.IdCobrador == 0))
                        {
                            idRuta = rCobroJefe.IdRuta;

                            var apiResponse = await _reporteService.ObtenerValorEstimadoCobrarPorRuta(codUser, fechaHoy, idRuta);
                            valorCobrarJefe += apiResponse.Data.ValorACobrar;
                        }
                        TextoEstimadoCobrar = AppResources.Estimado_a_cobrar_como_admin_hoy_;
                        TotalEstimadoCobrarHoy = valorCobrarJefe;
                    }
                    // Estimado por Cobrador
                    else
                    {
                        var idCobrador = CobradorSeleccionado.IdCobrador;
                        var apiRespRutasIdCobrador = await _rutaService.ObtenerRutasPorIdCobrador(idCobrador);
                        TextoEstimadoCobrar = AppResources.Estimado_a_cobrar_en_ruta_hoy_;
                        // When the collector has no routes, the estimate keeps the zero left by
                        // the earlier clear.
                        if (apiRespRutasIdCobrador.Data != null)
                        {
                            int idRuta = 0;
                            // The loop leaves idRuta at the last route listed, and only that route
                            // is queried below.
                            foreach (var rCobradorXId in apiRespRutasIdCobrador.Data)
                            {
                                idRuta = rCobradorXId.IdRuta;
                            }
                            var apiResponse = await _reporteService.ObtenerValorEstimadoCobrarPorRuta(codUser, fechaHoy, idRuta);
                            TotalEstimadoCobrarHoy = apiResponse.Data.ValorACobrar;
                        }
                    }
                }
                else
                {
                    // A boss without a picker gets the general estimate under his own code.
                    var apiResponse = await _reporteService.ObtenerValorEstimadoCobrarGeneral(codUser, fechaHoy);
                    TextoEstimadoCobrar = AppResources.Estimado_a_cobrar_hoy_;
                    TotalEstimadoCobrarHoy = apiResponse.Data.ValorACobrar;
                }
            }
            else
            {
                // For a collector, his own stored id selects the routes, and the estimate is
                // requested under his boss's code.
                int idCobrador = Preferences.Get("PreIdCobradorLogueado", 0);
                var apiRespRutasIdCobrador = await _rutaService.ObtenerRutasPorIdCobrador(idCobrador);
                TextoEstimadoCobrar = AppResources.Estimado_a_cobrar_en_ruta_hoy_;
                if (apiRespRutasIdCobrador.Data != null)
                {
                    int idRuta = 0;
                    foreach (var rCobradorXId in apiRespRutasIdCobrador.Data)
                    {
                        idRuta = rCobradorXId.IdRuta;
                    }
                    var apiResponse = await _reporteService.ObtenerValorEstimadoCobrarPorRuta(codUser, fechaHoy, idRuta);
                    TotalEstimadoCobrarHoy = apiResponse.Data.ValorACobrar;
                }
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    void LimpiarValoresTotales()
    {
        // Clears shown totals, estimates, visibility flags and the private running totals. Dates,
        // selection, picker visibility, ultimaBase and IsVisibleBtnCerrarCaja are left as they
        // are.
        IsVisibleEstimadoCobrar = false;
        TotalEstimadoCobrarHoy = 0;
        IsVisibleUltimoCierreCaja = false;
        TotalPrestamosPorFecha = 0;
        TotalEfectivo = 0;
        TotalTransferencia = 0;
        TotalPagosPorFecha = 0;
        TotalGastosPorFecha = 0;
        TotalPagosInteresMoraPorFecha = 0;
        TotalSeguros = 0;
        TotalRecibido = 0;
        TotalEntregado = 0;
        TotalNuevaCaja = 0;
        IsVisibleCierreDeCaja = false;

        // Variables de base y saldos
        _cajaInicial = 0;
        _totalPretamosDia = 0;
        _totalPagosDia = 0;
        _totalPagosInteresMora = 0;
        _totalGastosDia = 0;
        _totalEntradasCaja = 0;
        _totalSalidasCaja = 0;
        _totalNuevaCaja = 0;
    }

    private async Task<List<int>> ObtenerIdsCobradoresAsignados()
    {
        // Consumo de ruta del Supervisor
        int idUsuar = Preferences.Get("PreIdUsuario", 0);
        var apiRespRutasSupervisor = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuar);

        // A failed call or missing data gives an empty list, so the supervisor's picker ends up
        // empty.
        if (!apiRespRutasSupervisor.Success || apiRespRutasSupervisor.Data == null)
            return [];

        // Extraer y filtrar los cobradores
        return apiRespRutasSupervisor.Data
            .Where(r => r.IdCobrador > 0)
            .Select(r => r.IdCobrador)
            .Distinct()
            .ToList();
    }
}
