/*
 * Loads an overdue-installments report for the signed-in user: overall totals, counts and balances
 * for the four ranges that the totals carry, and one detail row per credit. ComandoInicial runs
 * first. For the "Jefe" and "Supervisor" roles it fills ListaRutas and picks a route, preferring
 * the one passed in as miRuta, then loads the report if no rows are shown yet. Later route changes
 * and each SendCreditoMessage reload the report through ObtenerCuotasAtrasadas, guarded by
 * _cargando, while _inicializando keeps the route setter from starting a second load during
 * startup. Rows can be exported, dialed, messaged or opened in PagoView with a client built from
 * the row and server data.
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
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Storage;

namespace JALRONO.ViewModels
{
    [QueryProperty(nameof(RutaInicial), "miRuta")]
    public partial class RptCuotasAtrasadasViewModel : BaseViewModel
    {
        #region -- Variables globales --

        private ReportesService _reporteService;
        private RutaService _rutaService;
        private IDocumentService _documentService;
        private PrestamoService _prestamoService;
        private ClienteService _clienteService;
        /// <summary>
        /// Filled by ObtenerRutas; after a successful load its first entry is the synthetic "see
        /// all" route with IdRuta -1, followed by the real routes.
        /// </summary>
        public ObservableCollection<RutaModel> ListaRutas { get; } = new();

        /// <summary>
        /// Set from the "miRuta" navigation parameter; read only in ComandoInicial, where it is
        /// matched by IdRuta to choose the starting RutaSeleccionada.
        /// </summary>
        [ObservableProperty]
        private RutaModel rutaInicial;
        /// <summary>
        /// Assigning it runs OnRutaSeleccionadaChanged, which reloads the report unless
        /// initialization is in progress.
        /// </summary>
        [ObservableProperty]
        private RutaModel rutaSeleccionada;
        [ObservableProperty]
        private bool isVisibleRutas;
        [ObservableProperty]
        private int clientesEnMora;
        [ObservableProperty]
        private int creditosEnMora;
        [ObservableProperty]
        private decimal cuotasAtrasadasTotales;
        [ObservableProperty]
        private decimal saldoAtrasadoTotal;
        [ObservableProperty]
        private int creditos1a10;
        [ObservableProperty]
        private decimal saldo1a10;
        [ObservableProperty]
        private int creditos11a20;
        [ObservableProperty]
        private decimal saldo11a20;
        [ObservableProperty]
        private int creditos21a30;
        [ObservableProperty]
        private decimal saldo21a30;
        [ObservableProperty]
        private int creditosMas30;
        [ObservableProperty]
        private decimal saldoMas30;
        /// <summary>
        /// Its contents are replaced on each successful load; ComandoInicial skips loading when
        /// rows already exist, so returning to the page keeps the previous data.
        /// </summary>
        public ObservableCollection<RptCuotasAtrasadasDetalleModel> ListaDetalle { get; } = new();
        [ObservableProperty]
        private RptCuotasAtrasadasDetalleModel itemSeleccionado;
        /// <summary>
        /// True while ComandoInicial assigns RutaSeleccionada, so the change handler does not start
        /// a load that ComandoInicial starts itself right afterwards.
        /// </summary>
        private bool _inicializando = false;
        /// <summary>
        /// Reentrancy guard for ObtenerCuotasAtrasadas: a call made while another is still running
        /// returns at once instead of waiting.
        /// </summary>
        private bool _cargando = false;

        #endregion

        #region -- Constructor --

        public RptCuotasAtrasadasViewModel(ReportesService reporteService, RutaService rutaService, IDocumentService documentService, PrestamoService prestamoService, ClienteService clienteService)
        {
            _reporteService = reporteService;
            _rutaService = rutaService;
            _documentService = documentService;
            _prestamoService = prestamoService;
            _clienteService = clienteService;

            // Initial visibility comes from the role alone; ComandoInicial later sets it from
            // whether ListaRutas has any entries.
            string rol = Preferences.Get("PreRolLogueado", "");
            IsVisibleRutas = (rol == "Jefe" || rol == "Supervisor");

            #region -- Registros de mensajes --
            // Every SendCreditoMessage refreshes the report; the message content is not read, and
            // errors are shown by the load method's own catch.
            WeakReferenceMessenger.Default.Register<SendCreditoMessage>(this, (r, m) =>
            {
                ObtenerCuotasAtrasadas();
            });
            #endregion
        }

        #endregion

        #region -- Comandos --

        #region -- Métodos para los comandos --

        [RelayCommand]
        private async Task ComandoInicial()
        {
            _inicializando = true;

            try
            {
                Title = AppResources.Reportes_CuotasAtrasadas ?? "";

                string rol = Preferences.Get("PreRolLogueado", "");
                if (rol == "Jefe" || rol == "Supervisor")
                {
                    // Routes are fetched only while the list is empty, so repeated runs of this
                    // command reuse the first successful load.
                    if (ListaRutas is null || ListaRutas.Count() == 0)
                    {
                        await ObtenerRutas();
                    }
                    // After a successful route load the "see all" entry alone makes this true; it
                    // is false only when ObtenerRutas added nothing.
                    IsVisibleRutas = ListaRutas.Any();
                            
                    if (RutaSeleccionada == null)
                    {
                        // A route already chosen is kept. Otherwise the passed-in route is matched
                        // by IdRuta, falling back to the first entry; for example, a RutaInicial
                        // with IdRuta 7 missing from the list selects the IdRuta -1 "see all"
                        // entry.
                        RutaSeleccionada = RutaInicial == null ? ListaRutas.FirstOrDefault() : (ListaRutas.FirstOrDefault(r => r.IdRuta == RutaInicial.IdRuta) ?? ListaRutas.FirstOrDefault());
                    }
                }

                // Cleared before loading so later route picks trigger reloads; the finally clears
                // it again in case an exception skipped this line.
                _inicializando = false;

                if (ListaDetalle is null || ListaDetalle.Count == 0)
                {
                    await ObtenerCuotasAtrasadas();
                }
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
                // Only the "Jefe" role may export; a "Supervisor" sees the report but gets the
                // restricted-access alert instead.
                if (Preferences.Get("PreRolLogueado", "") != "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                    return;
                }

                // Exports exactly the rows currently shown, labelled with the selected route name,
                // which is null for roles that never select a route.
                await _documentService.CrearReporteCuotasAtrasadasExcel("ReporteCuotasAtrasadasRX.xlsx", ListaDetalle.ToList(), RutaSeleccionada?.NombreRuta);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        private async Task OpenWhatsapp(RptCuotasAtrasadasDetalleModel _cliente)
        {
            try
            {
                // The row's contact number is appended to the messaging URL exactly as stored,
                // with no cleanup of spaces or prefixes.
                await Launcher.OpenAsync("https://wa.me/" + _cliente.NumeroContactoCliente);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        public static void Llamar(RptCuotasAtrasadasDetalleModel _cliente)
        {
            try
            {
                // On devices without a dialer the command does nothing.
                if (PhoneDialer.Default.IsSupported)
                {
                    PhoneDialer.Default.Open(_cliente.NumeroContactoCliente);
                }
            }
            catch (Exception ex)
            {
                ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        private async Task IrADetalleCredito(RptCuotasAtrasadasDetalleModel _item)
        {
            if (_item is null)
                return;

            try
            {
                DialogService.ShowLoading("Cargando crédito...");

                // Ir por el préstamo
                var response = await _prestamoService.ObtenerPrestamoPorId(_item.IdPrestamo.ToString());
                // A missing, failed or empty response stops before navigating; the finally still
                // hides the loading dialog.
                if (response is null || !response.Success || response.Data is null)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se pudo cargar la información del crédito.", RxAlertType.Success);
                    return;
                }

                PrestamoModel prestamo = response.Data;

                // Ir por el saldo del cliente
                var responseSaldo = await _clienteService.ObtenerSaldoDelCliente(_item.IdCliente.ToString());
                // A missing, failed or empty balance response yields 0 instead of stopping. The
                // text is parsed with the invariant culture, so "1234.50" reads as 1234.50 on any
                // device locale; non-numeric text throws and is reported by the catch.
                decimal saldo = (responseSaldo is not null && responseSaldo.Success && !string.IsNullOrEmpty(responseSaldo.Data?.MiSaldo))
                                ? Convert.ToDecimal(responseSaldo.Data.MiSaldo, System.Globalization.CultureInfo.InvariantCulture)
                                : 0M;

                // Construir el ClienteModel con la info disponible en el reporte y la info adicional dle préstamo
                var clienteParaPago = new ClienteModel()
                                          {
                                              IdCliente = _item.IdCliente,
                                              NombresCliente = _item.NombresCliente,
                                              ApellidosCliente = _item.ApellidosCliente,
                                              NumeroContactoCliente = _item.NumeroContactoCliente,
                                              IdRuta = _item.IdRuta ?? 0,
                                              NombreRuta = _item.NombreRuta,
                                              CodigoUsuarioCreador = prestamo.CodigoUsuarioCreador,
                                              IdCobrador = prestamo.IdCobrador,
                                              Saldo = saldo,
                                              IdPrestamo = _item.IdPrestamo.ToString()
                                          };

                // Navegar a PagoView con los datos necesarios: cliente y préstamo
                var parameters = new Dictionary<string, object>
                                     {
                                         { "miCliente", clienteParaPago },
                                         { "miPrestamo", prestamo }
                                     };

                // The client and the loan are handed to PagoView as objects under the keys
                // "miCliente" and "miPrestamo", not as query-string text.
                await Shell.Current.GoToAsync("PagoView", animate: true, parameters);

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

        #endregion
        
        private async Task ObtenerCuotasAtrasadas()
        {
            // Overlapping triggers, such as a message arriving during a route change, collapse
            // into the load already running.
            if (_cargando)
            {
                return;
            }
            _cargando = true;
            try
            {
                DialogService.ShowLoading("Obteniendo cuotas atrasadas...");

                string codigoJefe;
                int? idRuta = null;
                int? idCobrador = null;
                int? idSupervisor = null;

                string rol = Preferences.Get("PreRolLogueado", "");
                if (rol == "Jefe" || rol == "Supervisor")
                {
                    codigoJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                    // No selection or the "see all" entry (IdRuta -1) sends null, meaning no route
                    // filter.
                    idRuta = RutaSeleccionada?.IdRuta > 0 ? RutaSeleccionada.IdRuta : null;
                    // A supervisor without a route filter is scoped by their own user id; once a
                    // route is chosen, the route alone filters.
                    if (rol == "Supervisor" && idRuta == null)
                        idSupervisor = Preferences.Get("PreIdUsuario", 0);
                }
                else
                {
                    // Every other role is scoped by the stored boss code and its own collector id,
                    // which is -1 when that preference is missing.
                    codigoJefe = Preferences.Get("PreCodigoJefe", "");
                    idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
                }

                BaseResponse<RptCuotasAtrasadasModel> response = await _reporteService.ObtenerCuotasAtrasadas(codigoJefe, idRuta, idCobrador, idSupervisor);
                if (response.Success && response.Data != null)
                {
                    ClientesEnMora = response.Data.Totales.ClientesEnMora;
                    CreditosEnMora = response.Data.Totales.CreditosEnMora;
                    CuotasAtrasadasTotales = (decimal)response.Data.Totales.CuotasAtrasadasTotales;
                    SaldoAtrasadoTotal = (decimal)response.Data.Totales.SaldoAtrasadoTotal;
                    Creditos1a10 = response.Data.Totales.Creditos1a10;
                    Saldo1a10 = (decimal)response.Data.Totales.Saldo1a10;
                    Creditos11a20 = response.Data.Totales.Creditos11a20;
                    Saldo11a20 = (decimal)response.Data.Totales.Saldo11a20;
                    Creditos21a30 = response.Data.Totales.Creditos21a30;
                    Saldo21a30 = (decimal)response.Data.Totales.Saldo21a30;
                    CreditosMas30 = response.Data.Totales.CreditosMas30;
                    SaldoMas30 = (decimal)response.Data.Totales.SaldoMas30;

                    // Clearing and refilling keeps the same collection instance bound to the view.
                    // An unsuccessful response leaves the previous rows and totals unchanged.
                    if (ListaDetalle is not null && ListaDetalle.Any())
                        ListaDetalle.Clear();

                    foreach (RptCuotasAtrasadasDetalleModel item in response.Data.Detalle)
                    {
                        ListaDetalle.Add(item);
                    }
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontró información de cuotas atrasadas", RxAlertType.Success);
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // Runs after success, failure or exception, so the loading dialog is hidden and
                // later loads are no longer blocked.
                DialogService.HideLoading();
                _cargando = false;
            }
        }

        /// <summary>
        /// Supervisors get their routes by user id; any other role that reaches here gets them by
        /// the stored user code. An unsuccessful response adds nothing, not even the "see all"
        /// entry.
        /// </summary>
        private async Task ObtenerRutas()
        {
            BaseResponse<List<RutaModel>> response;
            
            string rol = Preferences.Get("PreRolLogueado", "");
            if (rol == "Supervisor")
            {
                int idUsuario = Preferences.Get("PreIdUsuario", 0);
                response = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuario);
            }
            else
            {
                string codJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                response = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codJefe);
            }

            if (response.Success)
            {
                // IdRuta -1 marks "see all": ObtenerCuotasAtrasadas turns any id that is not
                // positive into no route filter. The real routes follow, sorted by name.
                RutaModel rutaTodas = new RutaModel { NombreRuta = AppResources.Ver_todo ?? "", IdRuta = -1 };
                ListaRutas.Add(rutaTodas);
                foreach (var item in response.Data.OrderBy(r => r.NombreRuta))
                {
                    ListaRutas.Add(item);
                }
            }
        }

        #region -- Partial methods for property changed --

        /// <summary>
        /// Runs after RutaSeleccionada changes; a null value is ignored, and so is any change made
        /// while ComandoInicial sets the first route.
        /// </summary>
        partial void OnRutaSeleccionadaChanged(RutaModel value)
        {
            if (_inicializando || value is null)
                return;

            ObtenerCuotasAtrasadas();
        }

        #endregion
    }
}
