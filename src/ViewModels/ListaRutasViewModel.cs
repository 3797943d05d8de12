/*
 * Lists routes for the logged-in user and runs route actions, choosing the data source by the role
 * stored in Preferences: "Jefe", "Supervisor", or any other value. A load puts the routes in
 * _todasLasRutas and AplicarFiltro copies them, filtered by TextoBusqueda and sorted by name, into
 * ListaRutas, which the view binds to. Search-text changes and route-deleted messages re-run that
 * filter without calling the service. ComandoInicial loads on first use and reloads only when the
 * PreRefrescarListaRutas preference is set. The other commands check role, license and cash-close
 * preferences, then call the route or report services or navigate through Shell with the route
 * under the "miRuta" key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Models;
using JALRONO.Services;
using JALRONO.Models.Responses;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Resources.Languages;
using JALRONO.Models.SendMessages;
using Microsoft.Maui.Controls;

namespace JALRONO.ViewModels
{
    public partial class ListaRutasViewModel : BaseViewModel
    {
        /// <summary>
        /// Search text; the generated setter calls OnTextoBusquedaChanged on every change, so each
        /// keystroke rebuilds ListaRutas.
        /// </summary>
        [ObservableProperty]
        private string textoBusqueda;

        [ObservableProperty]
        private RutaModel rutaSeleccionada;
        /// <summary>
        /// Displayed list, rebuilt by AplicarFiltro with Clear followed by one Add per item, so
        /// bound views get a reset and then individual additions.
        /// </summary>
        public ObservableCollection<RutaModel> ListaRutas { get; } = new ObservableCollection<RutaModel>();
        private readonly RutaService _rutaService;
        private readonly ReportesService _reportesService;
        private readonly ClienteService _clienteService;
        /// <summary>
        /// Unfiltered copy of the last load and the only source for filtering, the free-license
        /// route count and removals from the deletion message; each successful load replaces it
        /// with a new list.
        /// </summary>
        private List<RutaModel> _todasLasRutas = new List<RutaModel>();

        /// <summary>
        /// Set true only in the Jefe branch of ObtenerRutas and false for every other role.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleBtn;
        /// <summary>
        /// Marks that a load has started; ObtenerRutas sets it true before calling the service and
        /// back to false only when the load throws, so a load that only shows a "no routes" alert
        /// still counts as done.
        /// </summary>
        bool _cargaInicialRealizada = false;

        public ListaRutasViewModel(RutaService rutaService, ReportesService reportesService, ClienteService clienteService)
        {
            _rutaService = rutaService;
            _reportesService = reportesService;
            _clienteService = clienteService;

            // Jefe and Supervisor get the plural title; any other role, including an unset
            // preference (""), gets the singular one.
            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                Title = AppResources.MIS_RUTAS ?? "";
            }
            else
            {
                Title = AppResources.MI_RUTA ?? "";
            }

            // Register messages
            WeakReferenceMessenger.Default.Register<SendRutaEliminadaMessage>(this, (r, m) => OnMessageRutaEliminadaReceived(m.Value));

        }

        /// <summary>
        /// Rebuilds ListaRutas from _todasLasRutas using the current search text; it never calls a
        /// service, so it is cheap enough to run on every keystroke.
        /// </summary>
        private void AplicarFiltro()
        {
            // A null search becomes empty, and trimming turns " ana " into "ana" before matching.
            var q = (TextoBusqueda ?? string.Empty).Trim();
            IEnumerable<RutaModel> filtered = _todasLasRutas;

            // A blank query keeps every route, including unnamed ones; otherwise unnamed routes
            // are dropped and names are matched as case-insensitive ordinal substrings, so "ana"
            // matches both "Mañana" and "ANA SUR".
            if (!string.IsNullOrWhiteSpace(q))
            {
                filtered = filtered.Where(r =>
                    !string.IsNullOrWhiteSpace(r.NombreRuta) &&
                    r.NombreRuta.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            ListaRutas.Clear();
            // Sorting here keeps the display in name order whatever order the source list is in.
            foreach (var item in filtered.OrderBy(r => r.NombreRuta))
            {
                ListaRutas.Add(item);
            }
        }

        /// <summary>
        /// Runs when the screen starts. First call: the flag is false, so it loads. Later calls
        /// skip the load unless PreRefrescarListaRutas is true, which lets another screen request a
        /// refresh.
        /// </summary>
        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                bool debeRefrescar = Preferences.Get("PreRefrescarListaRutas", false);

                if (!_cargaInicialRealizada || debeRefrescar)
                {
                    // Reset so the check below can tell whether ObtenerRutas really ran, since it
                    // sets the flag back to true only when it gets past its IsBusy guard.
                    _cargaInicialRealizada = false;
                    await ObtenerRutas();

                    // The refresh request is cleared only after a load ran; if ObtenerRutas
                    // returned at once because IsBusy was set, the flag stays false and the
                    // request stays pending for the next call.
                    if (debeRefrescar && _cargaInicialRealizada)
                    {
                        Preferences.Set("PreRefrescarListaRutas", false);
                    }
                }
            }
            catch (Exception error)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(error);
            }
        }

        /// <summary>
        /// Loads the routes for the logged-in role into _todasLasRutas and refreshes the displayed
        /// list. A failed or empty result shows an alert and leaves both lists empty.
        /// </summary>
        private async Task ObtenerRutas()
        {
            // Prevents overlapping loads, for example a deletion reload while the initial load is
            // still running.
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                _cargaInicialRealizada = true;

                // Both lists are cleared before the service call, so every early return below
                // leaves the screen empty rather than showing stale routes.
                ListaRutas.Clear();
                _todasLasRutas.Clear();

                string CodigoUsuarioCreador = string.Empty;
                int idCobrador = 0;
                int idSupervisor;

                BaseResponse<List<RutaModel>> rutas;

                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    IsVisibleBtn = true;
                    CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", "");
                    rutas = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(CodigoUsuarioCreador);
                    // For Jefe the alert is shown only when the response is unsuccessful and has
                    // no Data; any other response has its Data sorted and filtered.
                    if (!rutas.Success && rutas.Data == null)
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Ups_ ?? "", AppResources.Aún_no_tienes_rutas_registradas__Puedes_hacerlo_mediante_el_botón_de_la_parte_inferior_de_esta_pantalla_ ?? "", RxAlertType.Success);
                        // Returning inside try still runs the finally block, so IsBusy is reset.
                        return;
                    }

                    _todasLasRutas = rutas.Data.OrderBy(r => r.NombreRuta).ToList();
                    AplicarFiltro();
                }
                else if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    IsVisibleBtn = false;
                    idSupervisor = Preferences.Get("PreIdUsuario", 0);
                    rutas = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);
                    if (rutas.Success)
                    {
                        _todasLasRutas = rutas.Data.OrderBy(r => r.NombreRuta).ToList();
                        AplicarFiltro();

                        // Collects the collector ids of the supervisor's routes, skipping 0 (no
                        // collector); ids 5, 3, 5, 0 give "5,3" after Distinct and Join.
                        List<int> CodIds = new List<int>();
                        foreach (var datos in _todasLasRutas)
                        {
                            if (datos.IdCobrador != 0)
                            {
                                CodIds.Add(datos.IdCobrador);
                            }
                        }

                        string CodigoCobradores = string.Join(",", CodIds.Distinct());

                        // Overwritten on every successful supervisor load; it is not cleared when
                        // the load fails.
                        Preferences.Set("PreIdsCobradoresRutasSupervisor", CodigoCobradores);
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Ups_ ?? "", AppResources.Aún_no_tienes_rutas_asignadas__debes_comunicarte_con_tu_Jefe_para_que_te_asigne_rutas_a_supervisar_ ?? "", RxAlertType.Success);
                        return;
                    }
                }
                else
                {
                    IsVisibleBtn = false;
                    // Any other role loads by its own collector id together with the stored Jefe
                    // code.
                    idCobrador = Preferences.Get("PreIdCobradorLogueado", 0);
                    CodigoUsuarioCreador = Preferences.Get("PreCodigoJefe", string.Empty);

                    rutas = await _rutaService.ObtenerRutasPorIdCobradorYCodigoJefe(idCobrador, CodigoUsuarioCreador);
                    if (rutas.Success)
                    {
                        _todasLasRutas = rutas.Data.OrderBy(r => r.NombreRuta).ToList();
                        AplicarFiltro();
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Aún_no_tienes_rutas_asignadas__comunicate_con_tu_jefe ?? "", RxAlertType.Success);
                        return;
                    }
                }
            }
            catch (Exception error)
            {
                // Resetting the flag makes the next ComandoInicial call retry the load.
                _cargaInicialRealizada = false;
                await ManejoErrores.MostrarMensajeErrorAsync(error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Supervisors are blocked; every other role opens RutaView with the chosen route for
        /// editing.
        /// </summary>
        [RelayCommand]
        private async Task IrAOpcionesDeRuta(RutaModel _ruta)
        {
            // Validar permisos: Los supervisores no pueden entrar a esta pantalla
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }
            // Navigate to RutaView passing the selected route
            var navigationParameter = new Dictionary<string, object>
            {
                { "miRuta", _ruta }
            };
            await Shell.Current.GoToAsync($"RutaView", true, navigationParameter);
        }

        [RelayCommand]
        private async Task IrANuevaRuta()
        {
            var tipoLicencia = Preferences.Get("PreTipoLicencia", string.Empty);

            if (tipoLicencia == "gratis")
            {
                // With a "gratis" license, one route already loaded is enough to block creating
                // another; the count uses the unfiltered list, so the search text does not affect
                // it.
                if (_todasLasRutas.Count >= 1)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", AppResources.MensajeLimitRutasGratis ?? "", RxAlertType.Success);
                    return;
                }
            }
            // No parameter is passed, so RutaView opens without a route.
            await Shell.Current.GoToAsync($"RutaView", true);
        }

        [RelayCommand]
        private async Task EliminarRuta(RutaModel miRuta)
        {
            // Validar permisos: Los supervisores no pueden entrar a esta pantalla
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            try
            {
                bool respuesta = await Shell.Current.DisplayAlertAsync(AppResources.Eliminación_de_registro ?? "", AppResources.Seguro_deseas_eliminar_esta_ruta_ ?? "", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");
                if (!respuesta)
                {
                    return;
                }

                // A route can be deleted only when it has zero clients. int.Parse throws on a null
                // or non-numeric count, and that error is caught below and shown.
                int CantidadClientes = int.Parse(miRuta.CantidadClientes);
                if (CantidadClientes != 0)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Para_eliminar_esta_ruta_no_debe_tener_clientes_en_ella_ ?? "", RxAlertType.Success);
                    return;
                }

                // The service message is shown whatever the outcome, then a full reload refreshes
                // both lists.
                BaseResponse result = await _rutaService.EliminarRuta(miRuta);
                await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", result.Message, RxAlertType.Success);

                // Actualizar la lista de rutas
                await ObtenerRutas();
            }
            catch (Exception error)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(error);
            }
        }

        [RelayCommand]
        private async Task IrAClienteView(RutaModel _ruta)
        {
            // Validar permisos: Los supervisores no pueden entrar a esta pantalla
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            var tipoLicencia = Preferences.Get("PreTipoLicencia", string.Empty);
            var limiteClientes = Preferences.Get("PreLimiteClientesGratis", 0);
            // Convert.ToInt32 turns a null count string into 0.
            var cantidadClientesRuta = Convert.ToInt32(_ruta.CantidadClientes);

            if (tipoLicencia == "gratis")
            {
                // Example: with a limit of 20, a route with 20 clients is blocked. If
                // PreLimiteClientesGratis is unset it reads 0, so every route is blocked for a
                // free license.
                if (cantidadClientesRuta >= limiteClientes)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", AppResources.MensajeLimitClientesGratis ?? "", RxAlertType.Success);
                    return;
                }
            }

            if (_ruta != null)
            {
                var navigationParameters = new Dictionary<string, object>
                {
                    { "miRuta", _ruta }
                };

                await Shell.Current.GoToAsync($"ClienteView", true, navigationParameters);

            }
        }

        /// <summary>
        /// Opens the client list for a route with no role or license check, so supervisors can use
        /// it.
        /// </summary>
        [RelayCommand]
        private async Task IrAListaClientesView(RutaModel _ruta)
        {
            var navigationParameters = new Dictionary<string, object>
            {
                { "miRuta", _ruta }
            };
            await Shell.Current.GoToAsync($"ListaClientesView", true, navigationParameters);
        }

        [RelayCommand]
        private async Task ConsultarCarteraEnRuta(RutaModel miRuta)
        {
            try
            {
                // Asks the report service for the route's outstanding balance.
                var result = await _reportesService.ObtenerCarteraPorIdRuta(miRuta.IdRuta);

                decimal totalPendiente = 0;

                // An unsuccessful response leaves the total at 0, so the alert shows a zero
                // balance rather than an error.
                if (result.Success)
                {
                    totalPendiente = result.Data.TotalPagarPrestamo;
                }

                // "C2" formats with the current culture's currency symbol and two decimals, for
                // example 1234.5 shown as a currency amount ending in .50 in a culture that uses a
                // point.
                await RxAlertHelper.ShowAlertAsync(AppResources.SALDO ?? "", AppResources.Saldo_total_por_cobrar_en_esta_ruta_ + " " + totalPendiente.ToString("C2"), RxAlertType.Info);
            }
            catch (Exception error)
            {
                // Hides any loading dialog before the error message is shown.
                DialogService.HideLoading();
                await ManejoErrores.MostrarMensajeErrorAsync(error);
            }
        }

        /// <summary>
        /// Opens the overdue-installments report for the route, with no role check.
        /// </summary>
        [RelayCommand]
        private async Task IrAListaClientesCuotasAtrasadas(RutaModel _ruta)
        {
            var navigationParameters = new Dictionary<string, object>
            {
                { "miRuta", _ruta }
            };
            await Shell.Current.GoToAsync($"RptCuotasAtrasadasView", true, navigationParameters);
        }

        /// <summary>
        /// Opens the overdue-portfolio report for the route, with no role check.
        /// </summary>
        [RelayCommand]
        private async Task IrAListaCreditosVencidosSaldoPendiente(RutaModel _ruta)
        {
            var navigationParameters = new Dictionary<string, object>
            {
                { "miRuta", _ruta }
            };
            await Shell.Current.GoToAsync($"RptCarteraVencidaView", true, navigationParameters);
        }

        [RelayCommand]
        private async Task IrAGastoView(RutaModel _ruta)
        {
            // Validar permisos: Los supervisores no pueden entrar a esta pantalla
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            //VALIDAR CIERRE DE CAJA, SI ES ASI COMPARAR LA FECHA DE CIERRE, SI SON IGUALES ENVIAR MENSAJE

            DateTime ultimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date;
            DateTime hoy = DateTime.Now.Date;

            // Only dates are compared. A stored close dated today or later blocks the expense
            // screen before the permission check runs; the default DateTime.MinValue never blocks.
            if (ultimoCierre >= hoy)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                return;
            }

            //si es cobrador y no tiene permisos, mandar mensaje
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador" && Preferences.Get("PreRegistraGastos", "") == "N")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Permiso_denegado_ ?? "", AppResources.Para_poder_registrar_gastos__debes_solicitar_al_administrador_que_te_habilite_el_permiso ?? "", RxAlertType.Success);
                return;
            }

            var ultimaFechaCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date;

            // Opens GastoView with the route when the stored close date is not today.
            if (ultimaFechaCierre != DateTime.Now.Date)
            {
                // Navigate to GastoView passing the selected route
                var navigationParameter = new Dictionary<string, object>
                {
                    { "miRuta", _ruta }
                };
                await Shell.Current.GoToAsync($"GastoView", true, navigationParameter);
            }
            else
            {
                //si es jefe enviar mensaje de cierre ya realizado
                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_cobrador ?? "", RxAlertType.Success);
                }
            }
        }

        /// <summary>
        /// Handles route-deleted messages by removing every route with the same IdRuta from the
        /// master list and refiltering, without calling the service; an unknown IdRuta removes
        /// nothing.
        /// </summary>
        Task OnMessageRutaEliminadaReceived(RutaModel value)
        {
            _todasLasRutas.RemoveAll(r => r.IdRuta == value.IdRuta);
            AplicarFiltro();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generated hook for TextoBusqueda; it rebuilds the displayed list from the current master
        /// list.
        /// </summary>
        partial void OnTextoBusquedaChanged(string value)
        {
            AplicarFiltro();
        }
    }
}
