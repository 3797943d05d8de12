/*
 * Builds the figures for a lending dashboard: the route list, client counts, outstanding balances,
 * cash on hand, collected versus expected amounts, overdue capital, monthly profit and a six-month
 * profit trend. ComandoInicial fills ListaRutas, and choosing a route fires
 * OnRutaSeleccionadaChanged, which runs ObtenerInformacionPorRutaCommand. That command clears the
 * totals and loads either every route (IdRuta -1) or one route, then derives progress, balance and
 * profit from the loaded values. MesAnterior and MesSiguiente reload only the month-dependent
 * profit figures. Several totals are built with += and ++, so they must be cleared before each
 * load, and each derived value must be computed after the values it reads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Graphics.Text;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Models;
using JALRONO.Models.Charts;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using Syncfusion.Maui.ListView;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JALRONO.ViewModels;

public partial class DashboardViewModel : BaseViewModel
{
    [ObservableProperty]
    private RutaModel rutaSeleccionada;

    /// <summary>
    /// Computed from RutaSeleccionada, so the source generator raises no change event for it;
    /// OnRutaSeleccionadaChanged raises it by hand.
    /// </summary>
    public bool HayCarteraSeleccionada => RutaSeleccionada != null;

    [ObservableProperty]
    private int totalClientes = 0;

    [ObservableProperty]
    private int clientesConSaldo = 0;

    [ObservableProperty]
    private int clientesSinSaldo = 0;

    /// <summary>
    /// SaldoTotal, CapitalEnCirculacion and InteresEnCirculacion are sums built by
    /// ObtenerSaldoPorIdRuta with +=, one route at a time, so LimpiarValores must zero them before
    /// each load.
    /// </summary>
    [ObservableProperty]
    private decimal saldoTotal = 0;

    [ObservableProperty]
    private decimal capitalEnCirculacion = 0;

    [ObservableProperty]
    private decimal interesEnCirculacion = 0;

    [ObservableProperty]
    private decimal dineroEnCaja = 0;

    [ObservableProperty]
    private decimal capitalAtrasado = 0;

    [ObservableProperty]
    private decimal balanceGeneral = 0;

    /// <summary>
    /// Service dependencies, set once by the constructor from its parameters.
    /// </summary>
    DashboardService _dashboardService;
    RutaService _rutaService;
    ClienteService _clienteService;
    ReportesService _reporteService;
    PagoService _pagoService;
    BaseService _baseService;
    CobradorService _cobradorService;
    PrestamoService _prestamosService;
    GastoService _gastoService;
    MovimientoCajaService _movimientoCajaService;
    TotalesService _totalesService;

    /// <summary>
    /// Mirrors the persisted preference "PreOcultarTotalClientes"; VerificarPrivacidad copies it in
    /// on each load and CambiarPrivacidadTotalClientes flips both together.
    /// </summary>
    [ObservableProperty]
    private bool ocultarValores = false;

    [ObservableProperty]
    private string iconoPrivacidad;
    /// <summary>
    /// Expected amount to collect today, in double rather than decimal because CalcularPorcentaje
    /// divides ValorCobrado by it.
    /// </summary>
    [ObservableProperty]
    private double valorTotalACobrar = 0;

    [ObservableProperty]
    private double valorCobrado;

    /// <summary>
    /// A fraction from 0 to 1, not a percentage; CalcularPorcentaje caps it at 1.
    /// </summary>
    [ObservableProperty]
    private double progress = 0;

    /// <summary>
    /// Últimos 6 meses de utilidad (intereses − gastos); el mes final es el seleccionado en el selector.
    /// </summary>
    public ObservableCollection<RentabilidadMensualPuntoModel> TendenciaRentabilidad { get; } =
        new ObservableCollection<RentabilidadMensualPuntoModel>();

    /// <summary>
    /// Always the first day of a month: it starts at day 1 of the current month and only changes
    /// through AddMonths, which keeps day 1.
    /// </summary>
    [ObservableProperty]
    private DateTime mesReferencia = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private decimal interesesCobrados = 0;

    [ObservableProperty]
    private decimal gastos = 0;

    [ObservableProperty]
    private decimal utilidadNeta = 0;

    /// <summary>
    /// Display text for the month selector; OnMesReferenciaChanged raises its change event.
    /// </summary>
    public string MesReferenciaTexto
    {
        get
        {
            // Month names in some cultures come out lowercase, so a name such as "marzo" is turned
            // into "Marzo" below.
            string s = MesReferencia.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            // Guards s[0] and Substring(1) against an empty string.
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }
    }

    /// <summary>
    /// True only while the selected month is earlier than the current month, so MesSiguiente can
    /// never move into a future month.
    /// </summary>
    public bool PuedeAvanzarMes => MesReferencia < new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// Two-point series for the donut chart, rebuilt by ActualizarDonaClientes.
    /// </summary>
    public ObservableCollection<DatosGrafica> ClientesNuevosHoy { get; } = new ObservableCollection<DatosGrafica>();

    public ObservableCollection<RutaModel> ListaRutas { get; } = new ObservableCollection<RutaModel>();

    /// <summary>
    /// Read once when the instance is created, with an empty string when nothing is stored; every
    /// service call here uses it except ObtenerDatosDashboard, which reads the preference again.
    /// </summary>
    string codUser = Preferences.Get("PreCodUsuarioLogueado", "");

    public DashboardViewModel(DashboardService dashboardService, RutaService rutaService,
        ClienteService clienteService, ReportesService reportesService, PagoService pagoService,
        BaseService baseService, CobradorService cobradorService, PrestamoService prestamoService,
        GastoService gastoService, MovimientoCajaService movimientoCajaService, TotalesService totalesService)
    {
        Title = "Dashboard";
        _dashboardService = dashboardService;
        _rutaService = rutaService;
        _clienteService = clienteService;
        _reporteService = reportesService;
        _pagoService = pagoService;
        _baseService = baseService;
        _cobradorService = cobradorService;
        _prestamosService = prestamoService;
        _gastoService = gastoService;
        _movimientoCajaService = movimientoCajaService;
        _totalesService = totalesService;
    }

    /// <summary>
    /// Runs ActualizarPublicidad before loading when MostrarPublicidad is set, and again in finally
    /// whatever happens, then rebuilds the route list.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        if (MostrarPublicidad)
        {
            ActualizarPublicidad();
        }
        try
        {
            await ObtenerRutas();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            ActualizarPublicidad();
        }
    }

    /// <summary>
    /// Generated hook that runs after RutaSeleccionada changes. A null selection stops here without
    /// loading anything. Execute through ICommand starts the async command without awaiting it, so
    /// the setter returns before the data arrives.
    /// </summary>
    partial void OnRutaSeleccionadaChanged(RutaModel value)
    {
        OnPropertyChanged(nameof(HayCarteraSeleccionada));
        if (value == null)
            return;
        ((ICommand)ObtenerInformacionPorRutaCommand).Execute(null);
    }

    /// <summary>
    /// MesReferenciaTexto and PuedeAvanzarMes are computed from MesReferencia, so their change
    /// events are raised here.
    /// </summary>
    partial void OnMesReferenciaChanged(DateTime value)
    {
        OnPropertyChanged(nameof(MesReferenciaTexto));
        OnPropertyChanged(nameof(PuedeAvanzarMes));
    }

    /// <summary>
    /// No lower limit on going back. A route is required because the month queries are filtered by
    /// the selected route.
    /// </summary>
    [RelayCommand]
    async Task MesAnterior()
    {
        if (RutaSeleccionada == null)
            return;
        MesReferencia = MesReferencia.AddMonths(-1);
        await ActualizarRentabilidadDelMes();
    }

    /// <summary>
    /// Checks the same upper limit as the UI binding, so an out-of-range call does nothing.
    /// </summary>
    [RelayCommand]
    async Task MesSiguiente()
    {
        if (!PuedeAvanzarMes || RutaSeleccionada == null)
            return;
        MesReferencia = MesReferencia.AddMonths(1);
        await ActualizarRentabilidadDelMes();
    }

    /// <summary>
    /// Shows the command parameter as an alert; a null, empty or blank message shows nothing.
    /// </summary>
    [RelayCommand]
    async Task Informacion(string mensaje)
    {
        if (string.IsNullOrWhiteSpace(mensaje))
            return;

        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
    }

    /// <summary>
    /// Reloads only the month-dependent values. Intereses and gastos must both be set before
    /// CalcularUtilidad reads them, and each one catches its own errors, so a failure keeps that
    /// figure's previous value while the other steps still run.
    /// </summary>
    private async Task ActualizarRentabilidadDelMes()
    {
        try
        {
            DialogService.ShowLoading(AppResources.Obteniendo_datos_para_el_Dashboard__un_momento_por_favor__ ?? "", false);
            await ObtenerInteresesCobrados();
            await ObtenerGastos();
            CalcularUtilidad();
            await ObtenerTendenciaRentabilidad();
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
    /// Main load for the selected route. IdRuta -1 is the synthetic "all routes" entry from
    /// ObtenerRutas; a positive IdRuta loads one route; any other value skips both branches, and
    /// the derived steps then work on the cleared zeros. A null RutaSeleccionada throws on the
    /// IdRuta check, and the catch below shows that error.
    /// </summary>
    [RelayCommand]
    async Task ObtenerInformacionPorRuta()
    {
        try
        {
            DialogService.ShowLoading(AppResources.Obteniendo_datos_para_el_Dashboard__un_momento_por_favor__ ?? "", false);
            // Must come first: saldo totals and client counters add onto their current values, so
            // without this a second load would double them.
            LimpiarValores();
            await VerificarPrivacidad();
            if (RutaSeleccionada.IdRuta == -1)
            {
                await ObtenerTotalCobrado();
                await ObtenerEstimadoTotalACobrar();
                await ObtenerDatosDashboard();
                // Sums the portfolio of each entry in ListaRutas with one awaited request per
                // route, in list order.
                foreach (RutaModel ruta in ListaRutas)
                {
                    await ObtenerSaldoPorIdRuta(ruta);
                }
                await ObtenerDineroEnCaja();
            }
            else if (RutaSeleccionada.IdRuta > 0)
            {
                await ObtenerTotalCobradoPorRuta();
                await ObtenerEstimadoTotalACobrarPorRuta();
                await ObtenerTotalClientesPorRuta();
                await ObtenerSaldoPorIdRuta(RutaSeleccionada);
                await ObtenerDineroEnCajaPorRuta();
            }
            // The derived values follow the loads they read: CalcularPorcentaje needs ValorCobrado
            // and ValorTotalACobrar, and CalcularBalanceGeneral needs SaldoTotal and DineroEnCaja.
            await CalcularPorcentaje();
            CalcularBalanceGeneral();
            await ObtenerCapitalAtrasado();
            await ObtenerInteresesCobrados();
            await ObtenerGastos();
            CalcularUtilidad();
            await ObtenerTendenciaRentabilidad();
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
    /// Counts the route's clients. A Saldo above zero counts as "with balance", while zero or
    /// negative counts as "without". Clients whose FechaRegistroCliente falls on today's date feed
    /// the donut. A null Data leaves the zeros set by LimpiarValores.
    /// </summary>
    private async Task ObtenerTotalClientesPorRuta()
    {
        BaseResponse<List<ClienteModel>> response = await _clienteService.ObtenerClientesPorIdRuta(RutaSeleccionada.IdRuta.ToString());


        if (response.Data != null)
        {
            TotalClientes = response.Data.Count();
            foreach (ClienteModel cliente in response.Data)
            {
                if (cliente.Saldo > 0)
                {
                    ClientesConSaldo++;
                }
                else
                {
                    ClientesSinSaldo++;
                }

            }
            var hoy = DateTime.Today;
            var count = response.Data.Count(c => c.FechaRegistroCliente.Date == hoy);
            ActualizarDonaClientes(TotalClientes, count);
        }
    }

    /// <summary>
    /// Flips the persisted flag and OcultarValores together, so the choice survives restarts and is
    /// picked up again by VerificarPrivacidad.
    /// </summary>
    [RelayCommand]
    public void CambiarPrivacidadTotalClientes()
    {
        bool valorActualTotalClientes = Preferences.Get("PreOcultarTotalClientes", false);
        if (valorActualTotalClientes)
        {
            Preferences.Set("PreOcultarTotalClientes", false);
            OcultarValores = false;
        }
        else
        {
            Preferences.Set("PreOcultarTotalClientes", true);
            OcultarValores = true;
        }
    }

    /// <summary>
    /// Declared async but awaits nothing, so it completes synchronously.
    /// </summary>
    private async Task VerificarPrivacidad()
    {
        bool valorActualTotalClientes = Preferences.Get("PreOcultarTotalClientes", false);
        if (valorActualTotalClientes)
        {
            OcultarValores = true;
        }
        else
        {
            OcultarValores = false;
        }
    }

    /// <summary>
    /// Today's payments across all of the user's routes, with the date sent as yyyy-MM-dd. Any
    /// exception here goes to the catch in ObtenerInformacionPorRuta, which skips the remaining
    /// steps of that load.
    /// </summary>
    private async Task ObtenerTotalCobrado()
    {
        string fechaActual = DateTime.Now.Date.ToString("yyyy-MM-dd");
        var response = await _pagoService.ObtenerTotalPagosDashboard(codUser, fechaActual);
        ValorCobrado = response.Data.ValorCobrado;
    }

    private async Task ObtenerTotalCobradoPorRuta()
    {
        // InvariantCulture makes the conversion the same whatever the device's regional settings
        // are.
        var response = await _pagoService.ObtenerTotalPagosPorRuta(codUser, RutaSeleccionada.IdRuta.ToString());
        ValorCobrado = Convert.ToDouble(response.Data.ValorCobradoPorRuta, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Catches its own errors, so a failed estimate shows a message and the load continues with the
    /// next step.
    /// </summary>
    private async Task ObtenerEstimadoTotalACobrar()
    {
        try
        {
            string fechaActual = DateTime.Now.Date.ToString("yyyy-MM-dd");
            var response = await _reporteService.ObtenerValorEstimadoCobrarGeneral(codUser, fechaActual);
            ValorTotalACobrar = Convert.ToDouble(response.Data.ValorACobrar);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private async Task ObtenerEstimadoTotalACobrarPorRuta()
    {
        try
        {
            string fechaActual = DateTime.Now.Date.ToString("yyyy-MM-dd");
            BaseResponse<ValorACobrarModel> response = await _reporteService.ObtenerValorEstimadoCobrarPorRuta(codUser, fechaActual, RutaSeleccionada.IdRuta);
            // An unsuccessful response leaves ValorTotalACobrar unchanged.
            if (response.Success)
            {
                ValorTotalACobrar = Convert.ToDouble(response.Data.ValorACobrar);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Example: 300 collected of 1200 expected gives porcentaje 25 and Progress 0.25; 1500 of 1200
    /// gives 125, which is capped to 1. An expected value of zero or less sets 0 instead of
    /// dividing.
    /// </summary>
    private async Task CalcularPorcentaje()
    {
        if (ValorTotalACobrar <= 0)
        {
            Progress = 0;
            return;
        }

        double porcentaje = (ValorCobrado / ValorTotalACobrar) * 100;
        Progress = Math.Min(porcentaje / 100, 1);
    }

    private async Task ObtenerDatosDashboard()
    {
        try
        {
            // In the all-routes branch this runs before any saldo is summed, so it erases nothing
            // loaded earlier in the same pass; ValorCobrado and ValorTotalACobrar are not among
            // the values it clears.
            LimpiarValores();
            BaseResponse<List<InformacionClientesResponse>> response = await _dashboardService.ObtenerInformacionClientes(Preferences.Get("PreCodUsuarioLogueado", ""));
            if (response.Data != null)
            {
                TotalClientes = response.Data.Count;
                foreach (InformacionClientesResponse cliente in response.Data)
                {
                    if (cliente.Saldo > 0)
                    {
                        ClientesConSaldo += 1;
                    }
                    else
                    {
                        ClientesSinSaldo++;
                    }
                }
                // Clients whose FechaCreacion falls on today count as new for the donut, and the
                // rest count as existing.
                var hoy = DateTime.Today;
                var nuevos = response.Data.Count(c => c.FechaCreacion.Date == hoy);
                ActualizarDonaClientes(TotalClientes, nuevos);
            }
            else
            {
                // Hides the loading indicator before showing the alert; the finally in
                // ObtenerInformacionPorRuta calls HideLoading again afterwards.
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.No_se_encontró_información_para_mostrar ?? "", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private async Task ObtenerRutas()
    {
        try
        {
            BaseResponse<List<RutaModel>> response = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codUser);
            // Runs on every appearance of the dashboard: the list is rebuilt, not appended to.
            ListaRutas.Clear();
            if (response.Success && response.Data != null)
            {
                // The synthetic "all routes" entry, with IdRuta -1, is added only when there are
                // two or more routes; with one route, only that route appears.
                if (response.Data.Count > 1)
                {
                    ListaRutas.Add(new RutaModel
                    {
                        IdRuta = -1,
                        NombreRuta = AppResources.Todas_las_rutas ?? ""
                    });
                }

                foreach (RutaModel ruta in response.Data)
                {
                    ListaRutas.Add(ruta);
                }
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Adds one route's outstanding total, pending capital and pending interest onto the running
    /// sums. An unsuccessful response adds nothing, and exceptions go to the caller.
    /// </summary>
    private async Task ObtenerSaldoPorIdRuta(RutaModel ruta)
    {
        BaseResponse<TotalPagarPrestamosActivosModel> responseTotalPagarPrestamosActivos = await _reporteService.ObtenerCarteraPorIdRuta(ruta.IdRuta);
        if (responseTotalPagarPrestamosActivos.Success)
        {
            TotalPagarPrestamosActivosModel valorEnCirculacion = responseTotalPagarPrestamosActivos.Data;
            SaldoTotal += valorEnCirculacion.TotalPagarPrestamo;
            CapitalEnCirculacion += valorEnCirculacion.CapitalPendiente;
            InteresEnCirculacion += valorEnCirculacion.InteresPendiente;
        }
    }

    /// <summary>
    /// Cash on hand is the last base of the logged-in user plus the last base of each of their
    /// collectors, each adjusted by the movements since that base. Example: base 1000, loans 400,
    /// payments 250, expenses 50, insurance 20 and no entries or exits give 1000 − 400 + 250 − 50 +
    /// 20 = 820.
    /// </summary>
    private async Task ObtenerDineroEnCaja()
    {
        decimal miCaja = 0;
        DateTime fechaActual = DateTime.Today;
        decimal TotalPrestamosPorFecha = 0;
        decimal TotalPagosPorFecha = 0;
        decimal TotalGastosPorFecha = 0;
        decimal TotalEntradas = 0;
        decimal TotalSalidas = 0;
        decimal TotalSeguros = 0;
        BaseResponse<BaseModel> responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
        if (responseBase.Success && responseBase.Data != null)
        {
            BaseModel baseData = responseBase.Data;
            if (baseData != null)
            {
                // Si la base es inicial, el total se calcula desde la fecha de la base; si no, desde el día siguiente
                DateTime fechaInicioTotales = baseData.TipoBase.Equals("INICIAL") ? baseData.FechaBase : baseData.FechaBase.AddDays(1);
                miCaja = baseData.ValorBase;
                // A closing base dated today already stands for the day's cash, so only its value
                // is counted and no movement totals are requested.
                bool cerradaHoy = baseData.TipoBase.Equals("CIERRE") && baseData.FechaBase.Date == DateTime.Now.Date;
                if (!cerradaHoy)
                {
                    string fechaInicioCaja = fechaInicioTotales.ToString("yyyy-MM-dd");
                    string fechaActualCaja = fechaActual.ToString("yyyy-MM-dd");
                    // Collector id 0 asks for the totals recorded under the user's own cash rather
                    // than a collector's.
                    BaseResponse<TotalesModel> responseTotalesPrestamos = await _totalesService.ObtenerTotalesPorFechasYIdCobrador(codUser, 0, fechaInicioCaja, fechaActualCaja);
                    if (responseTotalesPrestamos.Success && responseTotalesPrestamos.Data != null)
                    {
                        TotalPrestamosPorFecha += responseTotalesPrestamos.Data.TotalPrestamos;
                        TotalPagosPorFecha += responseTotalesPrestamos.Data.TotalPagos;
                        TotalGastosPorFecha += responseTotalesPrestamos.Data.TotalGastos;
                        TotalEntradas += responseTotalesPrestamos.Data.TotalEntradasCaja;
                        TotalSalidas += responseTotalesPrestamos.Data.TotalSalidasCaja;
                        TotalSeguros += responseTotalesPrestamos.Data.TotalSeguros;
                    }
                }
            }
        }
        // Each collector's cash is added the same way, with one base request and at most one
        // totals request per collector, run one after another.
        BaseResponse<List<CobradorModel>> responseCobradores = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codUser);
        string fechaActualStr = fechaActual.ToString("yyyy-MM-dd");
        if (responseCobradores.Success && responseCobradores.Data != null)
        {
            foreach (CobradorModel cobrador in responseCobradores.Data)
            {
                BaseResponse<BaseModel> responseBaseCobrador = await _baseService.ObtenerUltimaBasePorIdCobrador(cobrador.IdCobrador);
                if (responseBaseCobrador.Success && responseBaseCobrador.Data != null)
                {
                    BaseModel baseDataCobrador = responseBaseCobrador.Data;
                    if (baseDataCobrador != null)
                    {
                        DateTime fechaInicioTotalesCobrador = baseDataCobrador.TipoBase.Equals("INICIAL") ? baseDataCobrador.FechaBase : baseDataCobrador.FechaBase.AddDays(1);
                        string fechaInicioCajaCobrador = fechaInicioTotalesCobrador.ToString("yyyy-MM-dd");
                        miCaja += baseDataCobrador.ValorBase;
                        // The collector's base value is already added above; continue only skips
                        // fetching movements for a collector closed today.
                        if (baseDataCobrador.TipoBase.Equals("CIERRE") && baseDataCobrador.FechaBase.Date == DateTime.Now.Date) { continue; }
                        var responseTotalesPrestamos = await _totalesService.ObtenerTotalesPorFechasYIdCobrador(codUser, cobrador.IdCobrador, fechaInicioCajaCobrador, fechaActualStr);
                        if (responseTotalesPrestamos.Success && responseTotalesPrestamos.Data != null)
                        {
                            TotalPrestamosPorFecha += responseTotalesPrestamos.Data.TotalPrestamos;
                            TotalPagosPorFecha += responseTotalesPrestamos.Data.TotalPagos;
                            TotalGastosPorFecha += responseTotalesPrestamos.Data.TotalGastos;
                            TotalEntradas += responseTotalesPrestamos.Data.TotalEntradasCaja;
                            TotalSalidas += responseTotalesPrestamos.Data.TotalSalidasCaja;
                            TotalSeguros += responseTotalesPrestamos.Data.TotalSeguros;
                        }
                    }
                }
            }
        }
        DineroEnCaja = miCaja - TotalPrestamosPorFecha + TotalPagosPorFecha - TotalGastosPorFecha + TotalEntradas - TotalSalidas + TotalSeguros;
    }

    /// <summary>
    /// Same calculation as the user's own part of ObtenerDineroEnCaja, without the collectors;
    /// ObtenerDineroEnCajaPorRuta uses it when the route has no collector.
    /// </summary>
    private async Task ObtenerDineroEnCajaAdmin()
    {
        decimal miCaja = 0;
        DateTime fechaActual = DateTime.Today;
        decimal TotalPrestamosPorFecha = 0;
        decimal TotalPagosPorFecha = 0;
        decimal TotalGastosPorFecha = 0;
        decimal TotalEntradas = 0;
        decimal TotalSalidas = 0;
        decimal TotalSeguros = 0;
        BaseResponse<BaseModel> responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
        if (responseBase.Success && responseBase.Data != null)
        {
            BaseModel baseData = responseBase.Data;
            if (baseData != null)
            {
                DateTime fechaInicioTotales = baseData.TipoBase.Equals("INICIAL") ? baseData.FechaBase : baseData.FechaBase.AddDays(1);
                miCaja = baseData.ValorBase;
                bool cerradaHoy = baseData.TipoBase.Equals("CIERRE") && baseData.FechaBase.Date == DateTime.Now.Date;
                if (!cerradaHoy)
                {
                    string fechaInicioCaja = fechaInicioTotales.ToString("yyyy-MM-dd");
                    string fechaActualCaja = fechaActual.ToString("yyyy-MM-dd");
                    BaseResponse<TotalesModel> responseTotalesPrestamos = await _totalesService.ObtenerTotalesPorFechasYIdCobrador(codUser, 0, fechaInicioCaja, fechaActualCaja);
                    if (responseTotalesPrestamos.Success && responseTotalesPrestamos.Data != null)
                    {
                        TotalPrestamosPorFecha += responseTotalesPrestamos.Data.TotalPrestamos;
                        TotalPagosPorFecha += responseTotalesPrestamos.Data.TotalPagos;
                        TotalGastosPorFecha += responseTotalesPrestamos.Data.TotalGastos;
                        TotalEntradas += responseTotalesPrestamos.Data.TotalEntradasCaja;
                        TotalSalidas += responseTotalesPrestamos.Data.TotalSalidasCaja;
                        TotalSeguros += responseTotalesPrestamos.Data.TotalSeguros;
                    }
                }
            }
        }
        DineroEnCaja = miCaja - TotalPrestamosPorFecha + TotalPagosPorFecha - TotalGastosPorFecha + TotalEntradas - TotalSalidas + TotalSeguros;
    }

    private async Task ObtenerDineroEnCajaPorRuta()
    {
        decimal miCaja = 0;
        DateTime fechaActual = DateTime.Today;
        decimal TotalPrestamosPorFecha = 0;
        decimal TotalPagosPorFecha = 0;
        decimal TotalGastosPorFecha = 0;
        decimal TotalEntradas = 0;
        decimal TotalSalidas = 0;
        decimal TotalSeguros = 0;
        string fechaActualStr = fechaActual.ToString("yyyy-MM-dd");
        // A route with a collector uses that collector's last base and movements; otherwise the
        // user's own cash is used.
        if (RutaSeleccionada.IdCobrador > 0)
        {
            var responseBase = await _baseService.ObtenerUltimaBasePorIdCobrador(RutaSeleccionada.IdCobrador);
            if (responseBase.Success && responseBase.Data != null)
            {
                BaseModel baseData = responseBase.Data;
                if (baseData == null)
                {
                    return;
                }
                DateTime fechaInicioTotales = baseData.TipoBase.Equals("INICIAL") ? baseData.FechaBase : baseData.FechaBase.AddDays(1);
                string fechaInicioCaja = fechaInicioTotales.ToString("yyyy-MM-dd");
                miCaja += baseData.ValorBase;
                // Closed today: cash is just the closing base value, with no movement totals.
                if (baseData.TipoBase.Equals("CIERRE") && baseData.FechaBase.Date == DateTime.Now.Date)
                {
                    DineroEnCaja = miCaja;
                    return;
                }
                var responseTotalesPrestamos = await _totalesService.ObtenerTotalesPorFechasYIdCobrador(codUser, RutaSeleccionada.IdCobrador, fechaInicioCaja, fechaActualStr);
                if (responseTotalesPrestamos.Success && responseTotalesPrestamos.Data != null)
                {
                    TotalPrestamosPorFecha += responseTotalesPrestamos.Data.TotalPrestamos;
                    TotalPagosPorFecha += responseTotalesPrestamos.Data.TotalPagos;
                    TotalGastosPorFecha += responseTotalesPrestamos.Data.TotalGastos;
                    TotalEntradas += responseTotalesPrestamos.Data.TotalEntradasCaja;
                    TotalSalidas += responseTotalesPrestamos.Data.TotalSalidasCaja;
                    TotalSeguros += responseTotalesPrestamos.Data.TotalSeguros;
                }
            }
        }
        else
        {
            await ObtenerDineroEnCajaAdmin();
            return;
        }

        // If the base request fails, every term is still zero here, so DineroEnCaja becomes 0.
        DineroEnCaja = miCaja - TotalPrestamosPorFecha + TotalPagosPorFecha - TotalGastosPorFecha + TotalEntradas - TotalSalidas + TotalSeguros;
    }

    private void CalcularBalanceGeneral()
    {
        // Outstanding portfolio plus cash: for example, SaldoTotal 5000 and DineroEnCaja 820 give
        // 5820.
        BalanceGeneral = SaldoTotal + DineroEnCaja;
    }

    private async Task ObtenerCapitalAtrasado()
    {
        try
        {
            // The all-routes entry (-1) becomes null, so the overdue report is requested with no
            // route filter.
            int? idRuta = RutaSeleccionada?.IdRuta > 0 ? RutaSeleccionada.IdRuta : (int?)null;

            var response = await _reporteService.ObtenerCuotasAtrasadas(
                CodigoUsuarioCreador: codUser,
                IdRuta: idRuta
            );

            if (response.Success && response.Data != null)
            {
                // The overdue total is cast to decimal to match CapitalAtrasado.
                CapitalAtrasado = (decimal)response.Data.Totales.SaldoAtrasadoTotal;
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Resets the summed and counted figures and empties the donut. ValorCobrado,
    /// ValorTotalACobrar, Progress and the monthly profit values are left alone; later steps of the
    /// load assign those.
    /// </summary>
    private void LimpiarValores()
    {
        ActualizarDonaClientes(0, 0);
        TotalClientes = 0;
        ClientesConSaldo = 0;
        ClientesSinSaldo = 0;
        SaldoTotal = 0;
        CapitalEnCirculacion = 0;
        InteresEnCirculacion = 0;
        DineroEnCaja = 0;
        BalanceGeneral = 0;
        CapitalAtrasado = 0;
    }

    /// <summary>
    /// Serie del donut: clientes registrados hoy vs el resto (existentes).
    /// </summary>
    private void ActualizarDonaClientes(int totalClientes, int clientesNuevos)
    {
        // Example: 10 clients with 3 new gives 3 new and 7 existing. If new exceeds total,
        // existing is clamped to 0 and new keeps its count. A total of zero or less forces both to
        // 0. The labels show the counts they hold.
        int nuevos = Math.Max(clientesNuevos, 0);
        int existentes = Math.Max(totalClientes - nuevos, 0);
        if (totalClientes <= 0)
        {
            nuevos = 0;
            existentes = 0;
        }
        ClientesNuevosHoy.Clear();
        ClientesNuevosHoy.Add(new DatosGrafica
        {
            Nombre = $"Nuevos hoy {nuevos}",
            Valor = nuevos
        });
        ClientesNuevosHoy.Add(new DatosGrafica
        {
            Nombre = $"Existentes {existentes}",
            Valor = existentes
        });
    }

    private (string desde, string hasta) RangoDelMesReferencia()
    {
        // The current month runs up to today; a past month runs to its last day, found with
        // DaysInMonth, so February in a leap year ends on day 29.
        bool esMesActual = MesReferencia.Year == DateTime.Today.Year && MesReferencia.Month == DateTime.Today.Month;
        string desde = MesReferencia.ToString("yyyy-MM-dd");
        string hasta = esMesActual ? DateTime.Today.ToString("yyyy-MM-dd") : new DateTime(MesReferencia.Year, MesReferencia.Month, DateTime.DaysInMonth(MesReferencia.Year, MesReferencia.Month)).ToString("yyyy-MM-dd");
        return (desde, hasta);
    }

    private async Task ObtenerInteresesCobrados()
    {
        try
        {
            var (desde, hasta) = RangoDelMesReferencia();
            // A null route id asks the service for every route, and that happens when no route is
            // selected or when the all-routes entry is chosen.
            string idRuta = RutaSeleccionada != null && RutaSeleccionada.IdRuta > 0 ? RutaSeleccionada.IdRuta.ToString() : null;
            var response = await _dashboardService.ObtenerInteresesCobrados(codUser, desde, hasta, idRuta);
            // A null response or null Data gives 0 instead of throwing.
            InteresesCobrados = response?.Data?.TotalIntereses ?? 0;
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private async Task ObtenerGastos()
    {
        try
        {
            var (desde, hasta) = RangoDelMesReferencia();
            string idRuta = RutaSeleccionada != null && RutaSeleccionada.IdRuta > 0 ? RutaSeleccionada.IdRuta.ToString() : null;
            var response = await _dashboardService.ObtenerGastosPorMesYIdRuta(codUser, desde, hasta, idRuta);
            // Same null fallback as the interest figure: with no data, gastos become 0.
            Gastos = response?.Data?.TotalGastosMes ?? 0;
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    private void CalcularUtilidad()
    {
        // Example: 800 in interest minus 300 in expenses gives 500; the result is negative when
        // expenses are larger.
        UtilidadNeta = InteresesCobrados - Gastos;
    }

    /// <summary>
    /// Carga la serie rolante con el mes seleccionado como último punto.
    /// </summary>
    private async Task ObtenerTendenciaRentabilidad()
    {
        // Requests 6 points ending at the selected month, sent as yyyy-MM. The series is cleared
        // only after the response arrives, so a failed request leaves the previous points on
        // screen.
        try
        {
            int? idRuta = RutaSeleccionada != null && RutaSeleccionada.IdRuta > 0
                ? RutaSeleccionada.IdRuta
                : (int?)null;

            var hasta = MesReferencia.ToString("yyyy-MM");
            var response = await _dashboardService.ObtenerRentabilidadMensualTendencia(codUser, hasta, 6, idRuta);
            TendenciaRentabilidad.Clear();
            if (response?.Data != null)
            {
                foreach (var item in response.Data)
                {
                    TendenciaRentabilidad.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

}
