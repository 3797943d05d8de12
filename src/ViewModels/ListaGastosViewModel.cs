/*
 * Loads and lists expense records for a date range, picking the query from the logged-in role
 * stored in Preferences. A collector sees their own expenses, while a boss or supervisor chooses a
 * person from ListaCobradores; that list is filled the first time ObtenerGastos runs, and a
 * supervisor only gets collectors assigned to their routes. ComandoInicial sets the title and runs
 * ObtenerGastos, which rebuilds ListaGastos sorted by IdGasto descending. The delete and edit
 * commands check the role and the last cash-close date before calling the expense service or
 * navigating. All commands share ListaGastos, ListaCobradores and CobradorSeleccionado, and errors
 * are shown through ManejoErrores rather than rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class ListaGastosViewModel : BaseViewModel
    {
        /// <summary>
        /// The three services are assigned only in the constructor and are used by the query,
        /// delete and collector-loading methods below.
        /// </summary>
        private CobradorService _cobradorService;
        private GastoService _gastoService;
        private RutaService _rutaService;

        public ListaGastosViewModel(CobradorService cobradorService,GastoService gastoService, RutaService rutaService)
        {
            _cobradorService = cobradorService;
            _gastoService = gastoService;
            _rutaService = rutaService;
        }

        /// <summary>
        /// Both range ends start at today, so the first load covers a single day; each end is sent
        /// to the services as a "yyyyMMdd" string, which drops the time part.
        /// </summary>
        [ObservableProperty]
        private DateTime fechaInicial = DateTime.Today;

        [ObservableProperty]
        private DateTime fechaFinal = DateTime.Today;

        /// <summary>
        /// ObtenerCobradores clears and refills this collection in place rather than replacing it,
        /// so bindings keep the same instance.
        /// </summary>
        public ObservableCollection<CobradorModel> ListaCobradores { get; set; } = new();
        public ObservableCollection<GastoModel> ListaGastos { get; } = new();


        /// <summary>
        /// An IdCobrador of 0 is the synthetic Administrador entry that selects the boss's own
        /// expenses, a value above 0 selects a collector, and null means nothing has been picked
        /// yet.
        /// </summary>
        [ObservableProperty]
        CobradorModel cobradorSeleccionado;

        /// <summary>
        /// Set true by ComandoInicial for any role other than "Cobrador", including an empty stored
        /// role, and set true or false by ObtenerCobradores depending on whether the collector
        /// query succeeded.
        /// </summary>
        [ObservableProperty]
        bool isVisibleCobradores;


        /// <summary>
        /// Generated as ComandoInicialCommand; it calls ObtenerGastos directly rather than through
        /// its command.
        /// </summary>
        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                // Muestra la lista de cobradores segun el rol
                if (Preferences.Get("PreRolLogueado", "") != "Cobrador")
                {
                    IsVisibleCobradores = true;
                }
                // Asigna titulo

                Title = AppResources.Gastos; 

                await ObtenerGastos();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Validates the range, shows a loading indicator, clears the current list and then follows
        /// one of several role-based query paths, each ending with an alert and an early return
        /// when nothing is found.
        /// </summary>
        [RelayCommand]
        private async Task ObtenerGastos()
        {
            try
            {
                // Valida fechas iniciales y finales
                if (FechaInicial > FechaFinal)
                {
                    await RxAlertHelper.ShowAlertAsync(
                        ":(",
                        AppResources.La_fecha_inicial_no_puede_ser_mayor_a_la_fecha_final,
                        RxAlertType.Success
                    );
                    return;
                }

                // Every early return below hides the indicator itself, and the finally block hides
                // it again on every path, including exceptions.
                DialogService.ShowLoading(AppResources.Obteniendo_gastos__);

                // Limpia lista
                if (ListaGastos.Any())
                {
                    ListaGastos.Clear();
                }

                // Codigo jefe
                var codJefe = Preferences.Get("PreRolLogueado", "") == "Jefe" ? Preferences.Get("PreCodUsuarioLogueado", "") : Preferences.Get("PreCodigoJefe", "");

                // Consulta si el rol es jefe
                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    // Collectors are fetched only while the list is empty, so later refreshes
                    // reuse the list and keep the current selection. ObtenerCobradores handles its
                    // own exceptions, so a failure there leaves the list empty instead of stopping
                    // this method.
                    if (!ListaCobradores.Any()) 
                    {
                        await ObtenerCobradores();
                    }
                    
                    // With no collectors, because the query failed or a supervisor has no assigned
                    // routes, the else branch falls back to the boss's own expenses.
                    if (ListaCobradores.Count > 0)
                    {
                        if (CobradorSeleccionado != null)
                        {
                            // The Administrador entry queries by creator code and then keeps only
                            // records whose IdCobrador is 0, so expenses tied to a collector are
                            // left out of this view.
                            if (CobradorSeleccionado.IdCobrador == 0)
                            {
                                // Consulta gastos del jefe
                                var gastosJefe = await _gastoService.ObtenerGastosPorFechasYCodigoUsuarioCreador(codJefe, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                                if (gastosJefe.Success)
                                {
                                    foreach (GastoModel item in gastosJefe.Data.Where(a => a.IdCobrador == 0).OrderByDescending(b => b.IdGasto))
                                    {
                                        ListaGastos.Add(item);
                                    }

                                    // The list was cleared before the query, so a count of 0 here
                                    // means the service returned no record with IdCobrador 0 in
                                    // the range.
                                    if (ListaGastos.Count == 0)
                                    {
                                        DialogService.HideLoading();
                                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_tiene_gastos_registrados_como_jefe_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                                        return;
                                    }
                                }
                                else
                                {
                                    DialogService.HideLoading();
                                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_tiene_gastos_registrados_como_jefe_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                                    return;
                                }

                            }
                            else if(CobradorSeleccionado.IdCobrador > 0)
                            {
                                // Consulta gastos registrados por cobrador
                                var idCobrador = CobradorSeleccionado.IdCobrador;

                                // Unlike the boss path, the collector's records are not filtered
                                // further; all returned items are added, sorted by IdGasto
                                // descending.
                                var gastosCobrador = await _gastoService.ObtenerGastosPorFechasYIdCobrador(idCobrador, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));
                                if (gastosCobrador.Success)
                                {
                                    foreach (var item in gastosCobrador.Data.OrderByDescending(b=>b.IdGasto))
                                    {
                                        ListaGastos.Add(item);
                                    }

                                    if (ListaGastos.Count == 0)
                                    {
                                        DialogService.HideLoading();
                                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta,AppResources.El_cobrador_seleccionado_no_tiene_gastos_registrados_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                                        return;
                                    }
                                }
                                else
                                {
                                    DialogService.HideLoading();
                                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.El_cobrador_seleccionado_no_tiene_gastos_registrados_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                                    return;
                                }
                            }
                            else
                            {
                                // Reached only when the selected entry has a negative IdCobrador.
                                DialogService.HideLoading();
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_seleccionar_sobre_quien_deseas_ver_los_gastos, RxAlertType.Success);
                                return;
                            }

                        }
                        else
                        {
                            // The collector list is loaded but nobody is selected, so the user is
                            // asked to pick someone before any query runs.
                            DialogService.HideLoading();
                            await RxAlertHelper.ShowAlertAsync(AppResources.Información, AppResources.Debes_seleccionar_una_persona_de_la_lista_para_consultar_sus_gastos, RxAlertType.Success);
                            return;
                        }
                    }
                    else
                    {
                        // The same boss query and IdCobrador == 0 filter as above, used when there
                        // is no collector list to choose from.
                        var gastosJefe = await _gastoService.ObtenerGastosPorFechasYCodigoUsuarioCreador(codJefe, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                        if (gastosJefe.Success)
                        {
                            foreach (GastoModel item in gastosJefe.Data.Where(a => a.IdCobrador == 0).OrderByDescending(b => b.IdGasto))
                            {
                                ListaGastos.Add(item);
                            }

                            if (ListaGastos.Count == 0)
                            {
                                DialogService.HideLoading();
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_tiene_gastos_registrados_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                                return;
                            }
                        }
                        else
                        {
                            DialogService.HideLoading();
                            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_tiene_gastos_registrados_en_el_rango_de_fechas_seleccionado, RxAlertType.Success);
                            return;
                        }
                    }

                }
                else
                {
                    // Any role other than Jefe or Supervisor uses the stored collector id, which
                    // defaults to 0 when none was saved.
                    var idCobrador = Preferences.Get("PreIdCobradorLogueado", 0);

                    // Consulta gastos registrados por cobrador
                    var gastos = await _gastoService.ObtenerGastosPorFechasYIdCobrador(idCobrador, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));

                    if (gastos.Success)
                    {
                        foreach (var item in gastos.Data.OrderByDescending(b => b.IdGasto))
                        {
                            ListaGastos.Add(item);
                        }

                        if (ListaGastos.Count == 0)
                        {
                            DialogService.HideLoading();
                            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_se_encontraron_gastos_registrados_el_día_de_hoy, RxAlertType.Success);
                            return;
                        }
                    }
                    else
                    {
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.No_se_encontraron_gastos_registrados_el_día_de_hoy, RxAlertType.Success);
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // Hides the indicator even after the early returns, which have already hidden it
                // once.
                DialogService.HideLoading();
            }
        }

        /// <summary>
        /// Blocks supervisors, then blocks deletion when a cash close is recorded for today or
        /// later, asks for confirmation, calls the service and removes the item locally only if the
        /// service reports success.
        /// </summary>
        [RelayCommand]
        private async Task EliminarGasto(GastoModel miGasto)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Acceso_Restringido_,
                    AppResources.No_tienes_permiso_para_usar_esta_funcionalidad,
                    RxAlertType.Success
                );
                return;
            }

            try
            {
                // Controla si ya hubo cierre de caja
                var fechaUltimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date;

                if (fechaUltimoCierre >= DateTime.Now.Date)
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Alerta,
                        AppResources.Ya_se_realizó_cierre_admin,
                        RxAlertType.Success
                    );
                    return;
                }

                // Pregunta confirmación
                bool confirmacion = await Shell.Current.DisplayAlertAsync(
                    AppResources.Eliminación_de_registro,
                    AppResources.Seguro_deseas_eliminar_este_gasto_,
                    AppResources.Aceptar,
                    AppResources.Cancelar);

                if (!confirmacion)
                {
                    return;
                }

                // The service's message is shown whether the delete succeeded or failed, and a
                // failure leaves the list unchanged.
                var response = await _gastoService.EliminarGasto(miGasto);
                // Mensaje
                await ShowMessageHelper.ShowMessage(response.Message);
                if (!response.Success) return;

                // ObservableCollection.Remove finds the item by equality, so the object passed to
                // the command must be the one bound from this list.
                ListaGastos.Remove(miGasto);

            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Applies the same supervisor and cash-close checks as deletion, plus a permission flag
        /// for collectors, before opening GastoView for the given expense.
        /// </summary>
        [RelayCommand]
        private async Task IrAGastoView(GastoModel _gasto)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Acceso_Restringido_,
                    AppResources.No_tienes_permiso_para_usar_esta_funcionalidad,
                    RxAlertType.Success
                );
                return;
            }


            // Pregunta si ya se hizo cierre de caja

            #region Prechequeos y navegación

            var fechaUltimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date;

            if (fechaUltimoCierre >= DateTime.Now.Date)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Ya_se_realizó_cierre_admin, RxAlertType.Success);
                return;
            }

            // Only a stored "N" blocks a collector; any other value, including an empty one, lets
            // them continue.
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador" && Preferences.Get("PreRegistraGastos", "") == "N")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Permiso_denegado_, AppResources.Para_poder_registrar_gastos__debes_solicitar_al_administrador_que_te_habilite_el_permiso, RxAlertType.Success);
                return;
            }

            if (fechaUltimoCierre != DateTime.Now.Date)
            {
                // The selected expense is passed as a Shell navigation parameter under the key
                // "miGasto", and the page transition is animated.
                Dictionary<string, object> navigation = new Dictionary<string, object>
                    {
                        { "miGasto", _gasto }
                    };
                await Shell.Current.GoToAsync($"GastoView", true, navigation);
            }
            else
            {

                if (Preferences.Get("PreRolLogueado", "") == "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Ya_se_realizó_cierre_admin, RxAlertType.Success);
                    return;
                }

                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Ya_se_realizó_cierre_cobrador, RxAlertType.Success);
                return;
            }

            #endregion
        }

        /// <summary>
        /// Clears only the expenses; the collector list, the selection and the dates stay as they
        /// are.
        /// </summary>
        [RelayCommand]
        public void LimpiarLista()
        {
            if (ListaGastos.Any())
            {
                ListaGastos.Clear();
            }
        }

        /// <summary>
        /// Fills ListaCobradores from the collectors linked to the logged-in user's code, filtering
        /// by route assignment for supervisors and adding an Administrador entry for every other
        /// role.
        /// </summary>
        private async Task ObtenerCobradores()
        {
            try
            {
                // Limpia la lista
                if (ListaCobradores.Any())
                {
                    ListaCobradores.Clear();
                }

                var codJefe = Preferences.Get("PreCodUsuarioLogueado", "");
                var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codJefe);

                if (result.Success)
                {
                    // The picker is shown as soon as the query succeeds, even if the filtering
                    // below leaves the list empty.
                    IsVisibleCobradores = true;


                    // Supervisors get no Administrador entry, so they cannot choose the boss-only
                    // query from the list.
                    if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
                    {
                        var idsCobradores = await ObtenerIdsCobradoresAsignados();

                        foreach (var cobrador in result.Data.Where(c => idsCobradores.Contains(c.IdCobrador)))
                        {
                            ListaCobradores.Add(cobrador);
                        }
                    }
                    else
                    {

                        // The synthetic entry goes first with IdCobrador 0, and ObtenerGastos
                        // treats that id as a request for the boss's own expenses.
                        ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador, IdCobrador = 0 });
                        foreach (var item in result.Data)
                        {
                            ListaCobradores.Add(item);
                        }
                    }

                }
                else
                {
                    // The list stays empty after the clear above, so the next ObtenerGastos call
                    // tries loading collectors again.
                    IsVisibleCobradores = false;
                }
            }
            catch (Exception ex)
            {
                // The error is shown and not rethrown, so the caller continues with whatever the
                // list holds.
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Returns the distinct collector ids on the supervisor's routes, ignoring routes with no
        /// collector; for example, routes with ids 5, 5, 0 and 7 give [5, 7]. A failed or empty
        /// result yields an empty list, which leaves the supervisor with no collectors to choose
        /// from.
        /// </summary>
        private async Task<List<int>> ObtenerIdsCobradoresAsignados()
        {
            int idSupervisor = Preferences.Get("PreIdUsuario", 0);
            var result = await _rutaService.ObtenerRutasPorIdSupervisor(idSupervisor);

            if (!result.Success || result.Data == null)
            {
                return new List<int>();
            }

            return result.Data
                .Where(r => r.IdCobrador > 0)
                .Select(r => r.IdCobrador)
                .Distinct()
                .ToList();
        }
    }
}
