/*
 * Drives a financial summary report screen. It picks a date range and an optional route, asks
 * ReportesService for totals on credits, collections, portfolio, expenses, clients and cash, and
 * copies them into observable properties. ComandoInicial fills ListaRutas and a default route for
 * the Jefe and Supervisor roles before the first load. Period buttons and Buscar both go through
 * ObtenerResumenFinanciero, which a loading flag keeps from running twice at once. The period
 * label and the two dates keep each other in step through a sync flag, and only the Jefe role may
 * export the same filters to Excel.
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

namespace JALRONO.ViewModels
{
    public partial class RptResumenFinancieroViewModel : BaseViewModel
    {
        private readonly ReportesService _reporteService;
        private readonly RutaService _rutaService;
        private readonly Interfaces.IDocumentService _documentService;

        [ObservableProperty] private RutaModel rutaSeleccionada;
        /// <summary>
        /// Becomes true only for Jefe or Supervisor, and only when route loading produced at least
        /// one entry.
        /// </summary>
        [ObservableProperty] private bool isVisibleRutas;

        // Filtro de fechas: la tarjeta de fechas permanece abierta hasta que el usuario
        // toca la flecha o usa Buscar. Al elegir un periodo predefinido se colapsa.
        [ObservableProperty] private bool isFiltroExpandido;
        /// <summary>
        /// This is a computed property with no generated notification, so
        /// OnIsFiltroExpandidoChanged raises its change by hand.
        /// </summary>
        public bool IsFiltroColapsado => !IsFiltroExpandido;

        /// <summary>
        /// Holds "Hoy", "Semana", "Mes" or "Personalizado". The default "Hoy" matches the initial
        /// dates, which are both today.
        /// </summary>
        [ObservableProperty] private string periodo = "Hoy";
        [ObservableProperty] private DateTime fechaInicial = DateTime.Today;
        [ObservableProperty] private DateTime fechaFinal = DateTime.Today;
        /// <summary>
        /// Is true only while SeleccionarPeriodo writes the dates, so the date change hooks don't
        /// relabel a chosen period as "Personalizado".
        /// </summary>
        private bool _sincronizandoPeriodo;

        // Texto traducido del periodo para mostrar en el resumen
        public string PeriodoTexto => Periodo switch
        {
            "Hoy" => AppResources.Reportes_Periodo_Hoy,
            "Semana" => AppResources.Reportes_Periodo_Semana,
            "Mes" => AppResources.Reportes_Periodo_Mes,
            _ => AppResources.Reportes_Periodo_Personalizado
        };

        // Datos del reporte
        [ObservableProperty] private int cantidadCreditos;
        [ObservableProperty] private decimal totalColocado;
        [ObservableProperty] private decimal totalCapital;
        [ObservableProperty] private decimal totalSeguros;

        [ObservableProperty] private int cantidadPagos;
        [ObservableProperty] private decimal totalRecaudado;
        [ObservableProperty] private decimal totalEfectivo;
        [ObservableProperty] private decimal totalTransferencia;

        [ObservableProperty] private int cantidadCreditosActivos;
        [ObservableProperty] private decimal saldoTotalCartera;

        [ObservableProperty] private int cantidadGastos;
        [ObservableProperty] private decimal totalGastos;

        [ObservableProperty] private int totalClientes;
        [ObservableProperty] private int clientesNuevos;

        [ObservableProperty] private decimal totalEntradasCaja;
        [ObservableProperty] private decimal totalSalidasCaja;
        /// <summary>
        /// Guards against reentry: a second load requested while one is in flight returns at once
        /// and does nothing, for example a double tap on Buscar.
        /// </summary>
        private bool _cargandoResumen;

        public ObservableCollection<RutaModel> ListaRutas { get; } = new();

        public RptResumenFinancieroViewModel(
            ReportesService reporteService,
            RutaService rutaService,
            Interfaces.IDocumentService documentService)
        {
            _reporteService = reporteService;
            _rutaService = rutaService;
            _documentService = documentService;
        }

        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                Title = AppResources.Reportes_ResumenFinanciero ?? "";

                // The role comes from stored preferences. Other roles skip routes entirely and are
                // later queried by their collector id.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" ||
                    Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    // Routes are fetched only while the list is empty. If the fetch fails the list
                    // stays empty, so the next call retries.
                    if (!ListaRutas.Any())
                    {
                        await ObtenerRutas();
                    }

                    IsVisibleRutas = ListaRutas.Any();
                    if (RutaSeleccionada == null)
                    {
                        RutaSeleccionada = ListaRutas.FirstOrDefault();
                    }
                }

                await ObtenerResumenFinanciero();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Toca un periodo predefinido: aplica las fechas del periodo y recarga
        /// el resumen automáticamente, colapsando la tarjeta de fechas.
        /// </summary>
        [RelayCommand]
        private async Task SeleccionarPeriodo(string periodoElegido)
        {
            // The flag must be raised before the dates change. Otherwise OnFechaInicialChanged
            // would flip Periodo back to "Personalizado" right after it was set.
            _sincronizandoPeriodo = true;
            var (inicio, fin) = PeriodoReporteHelper.RangoPara(periodoElegido);
            Periodo = periodoElegido;
            FechaInicial = inicio;
            FechaFinal = fin;
            // The generated setters skip notification when the value is unchanged, for example
            // choosing "Hoy" while both dates are already today. These calls force the view to
            // refresh anyway.
            OnPropertyChanged(nameof(FechaInicial));
            OnPropertyChanged(nameof(FechaFinal));
            _sincronizandoPeriodo = false;

            // A preset period reloads at once. "Personalizado" only opens the date card and waits
            // for Buscar.
            if (periodoElegido != "Personalizado")
            {
                await ObtenerResumenFinanciero();
            }
            else
            {
                IsFiltroExpandido = true;
            }
        }

        [RelayCommand]
        private async Task Buscar()
        {
            await ObtenerResumenFinanciero();
        }

        [RelayCommand]
        private void ToggleFiltro()
        {
            IsFiltroExpandido = !IsFiltroExpandido;
        }

        partial void OnPeriodoChanged(string value)
        {
            // PeriodoTexto is computed from Periodo, so it needs its own change notification.
            OnPropertyChanged(nameof(PeriodoTexto));
        }

        partial void OnFechaInicialChanged(DateTime value)
        {
            // A manual date edit marks the range as custom. For example, picking "Semana" and then
            // moving FechaFinal makes Periodo "Personalizado".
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

        partial void OnIsFiltroExpandidoChanged(bool value)
        {
            OnPropertyChanged(nameof(IsFiltroColapsado));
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
                // Solo Jefe puede exportar
                if (Preferences.Get("PreRolLogueado", "") != "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Acceso_Restringido_ ?? "",
                        AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                        RxAlertType.Success);
                    return;
                }

                string codigoJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                int? idRuta = RutaSeleccionada?.IdRuta is int id && id > 0 ? id : null;

                // The file name is fixed. Dates and route match what the screen currently shows,
                // even if Buscar hasn't been pressed since they changed.
                await _documentService.CrearReporteResumenFinancieroExcel(
                    "ReporteResumenFinancieroRX.xlsx",
                    codigoJefe,
                    FechaInicial,
                    FechaFinal,
                    idRuta,
                    null,
                    RutaSeleccionada?.NombreRuta,
                    null);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        private async Task ObtenerResumenFinanciero()
        {
            if (_cargandoResumen)
            {
                return;
            }

            _cargandoResumen = true;
            try
            {
                // The loading dialog is hidden in the finally block, so it closes on success, on
                // failure and on exception alike.
                DialogService.ShowLoading("Obteniendo resumen financiero...", false);

                string codigoJefe;
                int? idRuta = null;
                int? idCobrador = null;
                int? idSupervisor = null;

                // Jefe and Supervisor query by their own user code and an optional route. Any
                // other role uses the stored boss code and its own collector id, which defaults to
                // -1 when missing.
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" ||
                    Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    codigoJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                    idRuta = RutaSeleccionada?.IdRuta is int rutaId && rutaId > 0 ? rutaId : null;

                    // Supervisor sin ruta específica ve resumen general de su supervisor
                    if (Preferences.Get("PreRolLogueado", "") == "Supervisor" && idRuta == null)
                    {
                        // A Jefe with no route sends neither a route nor a supervisor id. A
                        // supervisor falls back to PreIdUsuario, which defaults to 0.
                        idSupervisor = Preferences.Get("PreIdUsuario", 0);
                    }
                }
                else
                {
                    codigoJefe = Preferences.Get("PreCodigoJefe", "");
                    idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
                }

                // Dates are sent as four-digit year, two-digit month and two-digit day with no
                // separators, for example "yyyyMMdd" of the chosen day.
                var respuesta = await _reporteService.ObtenerResumenFinanciero(codigoJefe,
                    FechaInicial.ToString("yyyyMMdd"),
                    FechaFinal.ToString("yyyyMMdd"),
                    idRuta,
                    idCobrador,
                    idSupervisor);

                // A successful response with null Data takes the same path as a failure.
                if (respuesta.Success && respuesta.Data != null)
                {
                    // Actualizar datos de créditos
                    CantidadCreditos = respuesta.Data.Creditos.CantidadCreditos;
                    TotalColocado = (decimal)respuesta.Data.Creditos.TotalColocado;
                    TotalCapital = (decimal)respuesta.Data.Creditos.TotalCapital;
                    TotalSeguros = (decimal)respuesta.Data.Creditos.TotalSeguros;

                    // Actualizar datos de cobranza
                    CantidadPagos = respuesta.Data.Cobranza.CantidadPagos;
                    TotalRecaudado = (decimal)respuesta.Data.Cobranza.TotalRecaudado;
                    TotalEfectivo = (decimal)respuesta.Data.Cobranza.TotalEfectivo;
                    TotalTransferencia = (decimal)respuesta.Data.Cobranza.TotalTransferencia;

                    // Actualizar datos de cartera
                    CantidadCreditosActivos = respuesta.Data.Cartera.CantidadCreditosActivos;
                    SaldoTotalCartera = (decimal)respuesta.Data.Cartera.SaldoTotal;

                    // Actualizar datos de gastos
                    CantidadGastos = respuesta.Data.Gastos.CantidadGastos;
                    TotalGastos = (decimal)respuesta.Data.Gastos.TotalGastos;

                    // Actualizar datos de clientes
                    TotalClientes = respuesta.Data.Clientes.TotalClientes;
                    ClientesNuevos = respuesta.Data.Clientes.ClientesNuevos;

                    // Actualizar datos de caja
                    TotalEntradasCaja = (decimal)respuesta.Data.Caja.TotalEntradas;
                    TotalSalidasCaja = (decimal)respuesta.Data.Caja.TotalSalidas;

                    // El resumen ya está cargado: colapsar la tarjeta de filtro
                    // para dejar espacio al resumen. El usuario puede reabrirla con la flecha.
                    IsFiltroExpandido = false;
                }
                else
                {
                    // The totals already on screen are not cleared here, so they keep the last
                    // loaded values. The date card reopens so the user can change the range.
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta ?? "",
                        "No se encontró información para el rango seleccionado",
                        RxAlertType.Success);
                    IsFiltroExpandido = true;
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                DialogService.HideLoading();
                // The flag is reset in finally, so an exception doesn't block every later load.
                _cargandoResumen = false;
            }
        }

        private async Task ObtenerRutas()
        {
            BaseResponse<List<RutaModel>> rutas;
            // Supervisors get the routes tied to their user id. Any other caller, in practice
            // Jefe, gets the routes created by its user code.
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                int idSupervisor = Preferences.Get("PreIdUsuario", 0);
                rutas = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);
            }
            else
            {
                string codigoJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                rutas = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codigoJefe);
            }

            if (rutas.Success)
            {
                ListaRutas.Add(new RutaModel
                {
                    NombreRuta = AppResources.Ver_todo ?? "",
                    IdRuta = -1
                });

                foreach (var ruta in rutas.Data.OrderBy(r => r.NombreRuta))
                {
                    ListaRutas.Add(ruta);
                }
            }
        }
    }
}
