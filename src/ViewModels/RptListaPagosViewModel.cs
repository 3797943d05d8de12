/*
 * Loads a payments report for a date range from the reports service, filters it by the logged-in
 * role and the selected collector, and keeps totals by payment method. Role, user codes and
 * company data are read from Preferences on each call instead of being held in fields.
 * ComandoInicial should run first, so that for the Jefe and Supervisor roles the collector list
 * and a default selection exist before the first load; the period, date and search commands then
 * rerun the same load. Row commands edit or delete a payment, open WhatsApp, send an account
 * statement or pass the loaded list to a map page. The statement paths first run CalcularValores,
 * which fills the private fields that the text and image builders read afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALRONO.ViewModels
{
    public partial class RptListaPagosViewModel : BaseViewModel
    {
        /// <summary>
        /// The service fields are assigned once in the constructor and never reassigned; every
        /// backend call in the commands goes through them.
        /// </summary>
        JALRONO.Services.ReportesService _reporteService;
        JALRONO.Services.PagoService _pagoService;
        JALRONO.Services.PrestamoService _prestamoService;
        JALRONO.Services.ClienteService _clienteService;
        JALRONO.Services.FechasPagoService _fechasPagoService;
        JALRONO.Services.CobradorService _cobradorService;
        JALRONO.Services.RutaService _rutaService;
        JALRONO.Interfaces.IDocumentService _documentService;
        /// <summary>
        /// Efectivo, Transferencia and SumaTotal are recomputed from ListaRptPagos at the end of
        /// each load that does not throw. A payment whose MetodoPago is neither of the two matched
        /// strings counts only in SumaTotal: 100 cash, 50 transfer and 20 of another method give
        /// 100, 50 and 170.
        /// </summary>
        [ObservableProperty]
        private decimal efectivo;
        [ObservableProperty]
        private decimal transferencia;
        [ObservableProperty]
        private decimal sumaTotal;
        /// <summary>
        /// A null selection or IdCobrador -1 means all collectors in ObtenerReportesPagos, and 0 is
        /// the Administrador entry added for a Jefe. ExportarExcel passes the id through unchanged,
        /// including null.
        /// </summary>
        [ObservableProperty]
        private CobradorModel cobradorSeleccionado;
        /// <summary>
        /// Becomes true only for the Jefe or Supervisor roles, and only when ObtenerCobradores
        /// produced at least one entry.
        /// </summary>
        [ObservableProperty]
        bool isVisibleCobradores;
        [ObservableProperty]
        private bool isFiltroExpandido;

        /// <summary>
        /// Has no backing field, so OnIsFiltroExpandidoChanged raises its change notification by
        /// hand.
        /// </summary>
        public bool IsFiltroColapsado => !IsFiltroExpandido;

        /// <summary>
        /// Any key other than the three listed, including "Personalizado", gets the custom-period
        /// label. OnPeriodoChanged raises the notification for this property.
        /// </summary>
        public string PeriodoTexto => Periodo switch
        {
            "Hoy" => AppResources.Reportes_Periodo_Hoy,
            "Semana" => AppResources.Reportes_Periodo_Semana,
            "Mes" => AppResources.Reportes_Periodo_Mes,
            _ => AppResources.Reportes_Periodo_Personalizado
        };

        /// <summary>
        /// True only while SeleccionarPeriodo writes both dates. It stops the date change handlers
        /// from switching Periodo to "Personalizado" when the dates come from a preset period.
        /// </summary>
        private bool _sincronizandoPeriodo;

        /// <summary>
        /// Get-only, and cleared and refilled in place, so bindings and the map page keep the same
        /// instance across reloads.
        /// </summary>
        public ObservableCollection<RptPagoModel> ListaRptPagos { get; } = new ObservableCollection<RptPagoModel>();

        /// <summary>
        /// Starts true. Only ComandoInicial changes it, setting it to false for the Cobrador role,
        /// and nothing sets it back.
        /// </summary>
        [ObservableProperty]
        bool isVisibleVerEnMapa = true;

        /// <summary>
        /// Defaults to "Hoy", with both dates starting at today.
        /// </summary>
        [ObservableProperty]
        string periodo = "Hoy";
        [ObservableProperty]
        DateTime fechaInicial = DateTime.Today;
        [ObservableProperty]
        DateTime fechaFinal = DateTime.Today;

        /// <summary>
        /// Filled only by ObtenerCobradores, which appends without clearing, so callers must load
        /// it only while it is empty.
        /// </summary>
        public ObservableCollection<JALRONO.Models.CobradorModel> ListaCobradores { get; } = new ObservableCollection<CobradorModel>();

        /// <summary>
        /// The last installment payment and the last late-interest payment for a statement.
        /// CalcularValores resets them first. mUltimoAbono and mUltimoAbonoInteresMoraPng reset to
        /// "0" instead of empty, so Convert.ToDecimal in the builders gives 0 when the loan has no
        /// such payment.
        /// </summary>
        string mUltimoAbono = "0";
        string mFechaUltimoAbono = string.Empty;
        string mUltimoAbonoInteresMora = string.Empty;
        string mFechaUltimoAbonoInteresMora = string.Empty;
        string mUltimoAbonoInteresMoraPng = "0";
        string mUltimoAbonoFechaValor = "0";
        string valorPagoParaSMS;

        /// <summary>
        /// Guards ObtenerReportesPagos against overlapping loads. It is set before the fetch and
        /// cleared in that method's finally block.
        /// </summary>
        private bool _cargandoPagos;

        /// <summary>
        /// These statement values are written by CalcularValores and read by the two WhatsApp
        /// builders. They describe only the most recently computed loan, so a builder must run
        /// right after CalcularValores for the same loan.
        /// </summary>
        DateTime fechaVencimiento;
        decimal valorPagado;
        string miInteres;
        decimal valorSaldo;
        string cuotaPromedio;
        string valorPago;
        decimal cuotasPagadas;
        string cuotasPagadasDe;
        decimal cuotasAtrasadas;
        string valorCuotasEnAtraso;
        string moraCuotasAtrasadas;
        /// <summary>
        /// Only stores the injected services; no data is loaded until ComandoInicial runs.
        /// </summary>
        public RptListaPagosViewModel(ReportesService reportesService, PagoService pagoService, PrestamoService prestamoService,
            ClienteService clienteService, FechasPagoService fechasPagoService, CobradorService cobradorService, RutaService rutaService, IDocumentService documentService)
        {
            _reporteService = reportesService;
            _pagoService = pagoService;
            _prestamoService = prestamoService;
            _clienteService = clienteService;
            _fechasPagoService = fechasPagoService;
            _cobradorService = cobradorService;
            _rutaService = rutaService;
            _documentService = documentService;
        }

        partial void OnPeriodoChanged(string value)
        {
            OnPropertyChanged(nameof(PeriodoTexto));
        }

        /// <summary>
        /// A manual edit of either date marks the period as custom. That in turn raises
        /// PeriodoTexto through OnPeriodoChanged, but it does not reload; the user must run Buscar.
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

        partial void OnIsFiltroExpandidoChanged(bool value)
        {
            OnPropertyChanged(nameof(IsFiltroColapsado));
        }

        /// <summary>
        /// Sets the title, hides the map option for collectors and prepares the collector picker
        /// for Jefe and Supervisor, then loads the payments. Any exception is shown through
        /// ManejoErrores rather than rethrown.
        /// </summary>
        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                Title = AppResources.Lista_detallada_de_pagos ?? "";

                // A collector only sees their own payments, so the part bound to IsVisibleVerEnMapa is
                // hidden.
                if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
                {
                    IsVisibleVerEnMapa = false;
                }

                if (Preferences.Get("PreRolLogueado", "") == "Jefe" ||
                    Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    // The emptiness check keeps repeated runs of this command from appending a
                    // second copy of every collector.
                    if (!ListaCobradores.Any())
                    {
                        await ObtenerCobradores();
                    }
                    IsVisibleCobradores = ListaCobradores.Any();

                    // An existing selection survives repeated runs. On the first run, the first
                    // entry is the "see all" item with id -1 whenever the fetch succeeded; if it
                    // failed, the selection stays null, which the load also treats as all
                    // collectors.
                    if (CobradorSeleccionado == null)
                    {
                        CobradorSeleccionado = ListaCobradores.FirstOrDefault();
                    }
                }

                await ObtenerReportesPagos();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Applies a preset period. Choosing "Semana", for example, sets Periodo and both dates
        /// from PeriodoReporteHelper.RangoPara and then reloads. Choosing "Personalizado" sets the
        /// dates the same way but only expands the filter, so the user adjusts the dates and then
        /// runs Buscar.
        /// </summary>
        [RelayCommand]
        async Task SeleccionarPeriodo(string periodoElegido)
        {
            // Raising the guard before the writes keeps OnFechaInicialChanged and
            // OnFechaFinalChanged from overwriting the period that was just chosen.
            _sincronizandoPeriodo = true;

            var (desde, hasta) = PeriodoReporteHelper.RangoPara(periodoElegido);
            Periodo = periodoElegido;
            FechaInicial = desde;
            FechaFinal = hasta;

            // The generated setters stay silent when the new value equals the old one, so these
            // explicit notifications make the date pickers refresh even when the range did not
            // change.
            OnPropertyChanged(nameof(FechaInicial));
            OnPropertyChanged(nameof(FechaFinal));

            _sincronizandoPeriodo = false;

            if (periodoElegido != "Personalizado")
            {
                await ObtenerReportesPagos();
            }
            else
            {
                IsFiltroExpandido = true;
            }
        }

        /// <summary>
        /// Reloads with the current dates; this is how a custom range is applied.
        /// </summary>
        [RelayCommand]
        async Task Buscar()
        {
            await ObtenerReportesPagos();
        }

        [RelayCommand]
        void ToggleFiltro()
        {
            IsFiltroExpandido = !IsFiltroExpandido;
        }

        /// <summary>
        /// Rebuilds ListaRptPagos from a single report fetch. Jefe and Supervisor query with their
        /// own user code; every other role queries with the boss code and keeps only the logged-in
        /// collector's rows. Each path keeps only rows whose CodigoUsuarioCreador equals the
        /// queried code, ordered by descending IdPago so the newest ids come first. The totals and
        /// the filter state are updated afterwards.
        /// </summary>
        private async Task ObtenerReportesPagos()
        {
            // A call made while a load is running is dropped, not queued, so a period change
            // during a load needs another search.
            if (_cargandoPagos)
            {
                return;
            }

            _cargandoPagos = true;

            try
            {
                DialogService.ShowLoading(AppResources.Obteniendo_pagos_por_fecha__ ?? "", false);

                // The list is cleared before the fetch, so a failed response leaves it empty and
                // all three totals become 0.
                if (ListaRptPagos.Any())
                    ListaRptPagos.Clear();

                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    var codUser = Preferences.Get("PreCodUsuarioLogueado", "");
                    // A null selection maps to -1, the same value as the "see all" entry.
                    var idCobrador = CobradorSeleccionado?.IdCobrador ?? -1;
                    var esSupervisor = Preferences.Get("PreRolLogueado", "") == "Supervisor";

                    // Both dates are sent as eight-digit year, month and day strings; the time of
                    // day is not sent.
                    var rpt = await _reporteService.ObtenerRptPagos(codUser, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));
                    if (rpt.Success)
                    {
                        // For "see all", a Jefe gets every payment under its code, because the id
                        // list stays null. A Supervisor is limited to the collectors on its
                        // routes, and when it has no routes the list is empty and no rows remain.
                        if (idCobrador == -1)
                        {
                            List<int>? idsCobradoresAsignados = esSupervisor ? await ObtenerIdsCobradoresAsignados() : null;
                            foreach (var pagoRx in rpt.Data.Where(a => a.CodigoUsuarioCreador.Equals(codUser))
                                                           .Where(a => idsCobradoresAsignados == null || idsCobradoresAsignados.Contains(a.IdCobrador))
                                                           .OrderByDescending(a => a.IdPago))
                            {
                                ListaRptPagos.Add(pagoRx);
                            }
                        }
                        else
                        {
                            // A specific selection matches IdCobrador exactly, so the
                            // Administrador entry (id 0) shows only rows whose IdCobrador is 0.
                            foreach (var pagoRx in rpt.Data.Where(a => a.CodigoUsuarioCreador.Equals(codUser) && a.IdCobrador == idCobrador)
                                                           .OrderByDescending(a => a.IdPago))
                            {
                                ListaRptPagos.Add(pagoRx);
                            }
                        }

                        // A successful fetch with no matching rows gets an informational alert; a
                        // failed fetch gets the different alert in the else branch.
                        if (ListaRptPagos.Count == 0)
                        {
                            await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron registros para este rango de fechas", RxAlertType.Success);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No existen pagos entre las fechas seleccionadas", RxAlertType.Success);
                    }
                }
                else
                {
                    // The collector id defaults to -1 when the preference is missing; the filter
                    // below then keeps only rows whose IdCobrador is -1.
                    var codJefe = Preferences.Get("PreCodigoJefe", "");
                    var _idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);

                    var p = await _reporteService.ObtenerRptPagos(codJefe, FechaInicial.ToString("yyyyMMdd"), FechaFinal.ToString("yyyyMMdd"));
                    if (p.Success)
                    {
                        foreach (var item in p.Data.Where(a => a.CodigoUsuarioCreador.Equals(codJefe) && a.IdCobrador == _idCobrador).OrderByDescending(a => a.IdPago))
                        {
                            ListaRptPagos.Add(item);
                        }

                        if (ListaRptPagos.Count == 0)
                        {
                            await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", "No se encontraron registros para este rango de fechas", RxAlertType.Success);
                        }
                    }
                    else
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No existen pagos entre las fechas seleccionadas", RxAlertType.Success);
                    }
                }

                Efectivo = ListaRptPagos.Where(x => x.MetodoPago == "Efectivo").Sum(x => x.ValorPago);
                Transferencia = ListaRptPagos.Where(x => x.MetodoPago == "Transferencia").Sum(x => x.ValorPago);
                SumaTotal = ListaRptPagos.Sum(x => x.ValorPago);
                // The filter stays open when nothing was found, so the user can change the dates,
                // and collapses when rows are shown.
                IsFiltroExpandido = ListaRptPagos.Count == 0;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // Runs on success and on exception, so the loading dialog always closes and the
                // reentrancy flag is always released.
                DialogService.HideLoading();
                _cargandoPagos = false;
            }
        }

        /// <summary>
        /// Returns the distinct positive collector ids on routes supervised by the user in
        /// PreIdUsuario (default 0). Routes with collectors 3, 3, 0 and 5 give [3, 5]. A failed
        /// response or null data gives an empty list, which hides every payment and collector in
        /// both callers.
        /// </summary>
        private async Task<List<int>> ObtenerIdsCobradoresAsignados()
        {
            var idUsuario = Preferences.Get("PreIdUsuario", 0);
            var rutasResponse = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuario);
            if (!rutasResponse.Success || rutasResponse.Data == null)
                return new List<int>();

            return rutasResponse.Data.Where(r => r.IdCobrador > 0).Select(r => r.IdCobrador).Distinct().ToList();
        }

        /// <summary>
        /// Opens the edit page for a report row. Supervisors are refused, and so is everyone once a
        /// cash closing has been recorded for today or later. The page receives the row itself plus
        /// minimal loan and client models built from it, under the keys "miPago", "miPrestamo" and
        /// "miCliente", which the receiving page must use.
        /// </summary>
        [RelayCommand]
        async Task IrAEditarPagoView(RptPagoModel _miPago)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            // The default DateTime.MinValue means no closing has been recorded, which allows the
            // edit. Only the date parts are compared, so a closing made earlier today already
            // blocks it.
            if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date >= DateTime.Now.Date)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                return;
            }

            var mPrestamo = new PrestamoModel()
            {
                IdPrestamo = _miPago.IdPrestamo,
                IdCliente = _miPago.IdCliente,
                Saldo = _miPago.SaldoPrestamo,
            };

            var mCliente = new ClienteModel()
            {
                IdCliente = _miPago.IdCliente,
                NombresCliente = _miPago.NombresCliente,
                Saldo = _miPago.SaldoCliente
            };

            var parametros = new Dictionary<string, object>
            {
                { "miPago", _miPago  },
                { "miPrestamo", mPrestamo },
                { "miCliente", mCliente }
            };

            await Shell.Current.GoToAsync($"EditPagoView", false, parametros);
        }

        /// <summary>
        /// Deletes a payment after the same role and cash-closing checks as editing. On a
        /// successful response with data it broadcasts the client's new balance and sets the
        /// client-list refresh flag. It then shows the service message and reloads the report, both
        /// of which happen whether or not the delete succeeded.
        /// </summary>
        [RelayCommand]
        async Task EliminarPago(RptPagoModel miPago)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                return;
            }

            try
            {
                if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date >= DateTime.Now.Date)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);
                    return;
                }

                DialogService.ShowLoading("Eliminando el pago y actualizando el saldo del cliente, un momento por favor..", false);

                var pago = new PagoModel()
                {
                    IdPago = miPago.IdPago,
                };

                // The loading dialog is already showing when this confirmation appears. Cancelling
                // returns at once, and the finally block closes the dialog.
                if (!await Shell.Current.DisplayAlertAsync("Eliminación de registro", $"¿Seguro deseas eliminar este pago?", AppResources.Aceptar ?? "", AppResources.Cancelar ?? ""))
                {
                    return;
                }

                var resp = await _pagoService.EliminarPagoV2(pago);
                if (resp.Success && resp.Data != null)
                {
                    // Sends the balance that came back from the delete on the default
                    // weak-reference messenger, so any recipient registered for SendClienteMessage
                    // can update that client without fetching it again.
                    WeakReferenceMessenger.Default.Send(new SendClienteMessage(new ClienteModel()
                    {
                        IdCliente = miPago.IdCliente,
                        NombresCliente = miPago.NombresCliente,
                        Saldo = resp.Data.SaldoCliente
                    }));
                    Preferences.Set("PreRefrescarListaClientes", true);
                }

                await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", resp.Message, RxAlertType.Success);

                // The reload shows and hides its own loading dialog; the finally block below hides
                // it once more.
                await ObtenerReportesPagos();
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
        /// Fetches the collectors under the logged-in user code. A Supervisor gets "see all" (-1)
        /// plus only the collectors on its routes. Any other caller gets "see all" (-1),
        /// "Administrador" (0) and every fetched collector. A failed fetch adds nothing, which
        /// leaves the picker hidden.
        /// </summary>
        private async Task ObtenerCobradores()
        {
            var codUsuarioLogueado = Preferences.Get("PreCodUsuarioLogueado", "");

            var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codUsuarioLogueado);

            if (result.Success)
            {
                if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });
                    var idsCobradores = await ObtenerIdsCobradoresAsignados();
                    foreach (var cob in result.Data.Where(c => idsCobradores.Contains(c.IdCobrador)))
                        ListaCobradores.Add(cob);
                    return;
                }

                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Ver_todo ?? "", IdCobrador = -1 });
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador ?? "", IdCobrador = 0 });

                foreach (CobradorModel cob in result.Data)
                {
                    ListaCobradores.Add(cob);
                }
            }
        }

        /// <summary>
        /// The client id is passed to the service as its decimal string.
        /// </summary>
        async Task<JALRONO.Models.Responses.BaseResponse<List<PrestamoModel>>> ObtenerPrestamosActivos(int idCliente)
        {
            return await _prestamoService.ObtenerPrestamosActivosPorIdCliente(idCliente.ToString());
        }

        /// <summary>
        /// Fills the statement fields for one loan and returns true, or shows the error and returns
        /// false. Only "Pago a cuota" payments reduce the balance; the latest of each payment type
        /// is the one with the highest IdPago, not the latest date. It also overwrites
        /// _prestamoActivo.Saldo with the computed balance.
        /// </summary>
        async Task<bool> CalcularValores(PrestamoModel _prestamoActivo)
        {
            mUltimoAbono = "0";
            mFechaUltimoAbono = string.Empty;
            mUltimoAbonoFechaValor = "0";
            mUltimoAbonoInteresMora = string.Empty;
            mUltimoAbonoInteresMoraPng = "0";
            mFechaUltimoAbonoInteresMora = string.Empty;

            try
            {
                decimal saldoActual;

                var pagosResponse = await _pagoService.ObtenerPagosPorIdPrestamo(_prestamoActivo.IdPrestamo.ToString());
                // A failed payments response is treated as no payments, so the balance equals the
                // full amount to pay.
                var pagos = pagosResponse.Success ? pagosResponse.Data : new List<PagoModel>();
                var pagosCuota = pagos.Where(a => a.TipoPago == "Pago a cuota").OrderByDescending(a => a.IdPago);
                var totalPagado = pagosCuota.Sum(pago => pago.ValorPago);

                // Último pago a cuota.
                var last = pagosCuota.FirstOrDefault();
                // ValorPagoFormateado is converted back with Convert.ToDecimal, so it must parse
                // as a decimal in the current culture; otherwise the catch reports the error and
                // the method returns false.
                if (last != null && mUltimoAbono == "0")
                {
                    mUltimoAbono = last.ValorPagoFormateado;
                    mFechaUltimoAbono = last.FechaPagoEdited;
                    mUltimoAbonoFechaValor = $"{Convert.ToDecimal(mUltimoAbono):C2} => {mFechaUltimoAbono}";
                }

                // Último pago de interés mora.
                var lastMora = pagos.Where(a => a.TipoPago == "InteresMora").OrderByDescending(a => a.IdPago).FirstOrDefault();
                if (lastMora != null && string.IsNullOrEmpty(mUltimoAbonoInteresMora))
                {
                    mFechaUltimoAbonoInteresMora = lastMora.FechaPagoEdited;
                    mUltimoAbonoInteresMora =
                        $"\n\n===\nUltimo pago por interes de mora\nel {mFechaUltimoAbonoInteresMora} por {Convert.ToDecimal(lastMora.ValorPagoFormateado).ToString("C2")}\n===";
                    mUltimoAbonoInteresMoraPng = lastMora.ValorPagoFormateado;
                }

                var pResponse = await _prestamoService.ObtenerPrestamoPorId(_prestamoActivo.IdPrestamo.ToString());
                var prestamo = pResponse.Data;
                // Uses the stored TotalPagarPrestamo when it is positive. Otherwise it adds the
                // fetched loan's Interes percent to the passed loan's principal: 1000 at 20 gives
                // 1000 + 200 = 1200. With 450 paid, the balance is 750.
                var totalPagar = prestamo.TotalPagarPrestamo > 0
                    ? prestamo.TotalPagarPrestamo
                    : _prestamoActivo.ValorPrestamo + (_prestamoActivo.ValorPrestamo * prestamo.Interes / 100);

                saldoActual = totalPagar - totalPagado;
                _prestamoActivo.Saldo = saldoActual;

                // Datos para estado de cuenta visual.
                valorPagado = totalPagado;
                miInteres = $"{_prestamoActivo.Interes} % ";
                valorSaldo = saldoActual;
                cuotaPromedio = _prestamoActivo.CuotaPrestamo.ToString();
                valorPago = cuotaPromedio;
                // Can be fractional. 450 paid on a 150 installment gives 3.00, and 500 gives 3.33.
                // A zero CuotaPrestamo throws DivideByZeroException, which the catch turns into
                // false.
                cuotasPagadas = Math.Round(totalPagado / _prestamoActivo.CuotaPrestamo, 2);

                // Cuotas en atraso.
                var fechasPagoResponse = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(_prestamoActivo.IdPrestamo);
                // Fechas holds comma-separated due dates; empty segments, such as one after a
                // trailing comma, are dropped before parsing.
                var fechasPago = fechasPagoResponse.Data.Fechas.Split(',');
                var arrayFechasPago = fechasPago.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                // Counts the due dates strictly before today and subtracts the installments paid,
                // so the result can be fractional or negative. Five past dates with 3.33 paid give
                // 1.67, and on a 150 installment valorCuotasEnAtraso is then 250.50.
                cuotasAtrasadas = arrayFechasPago.Count(date => Convert.ToDateTime(date) < DateTime.Now.Date) - cuotasPagadas;
                valorCuotasEnAtraso = string.Format("{0:C2}", _prestamoActivo.CuotaPrestamo * cuotasAtrasadas);

                // The late-fee percent is read from a preference string. At 10 percent, 150 × 1.67
                // × 10 / 100 gives 25.05. moraCuotasAtrasadas is assigned only in this branch;
                // when there are no overdue installments the count is set to 0 instead.
                if (cuotasAtrasadas > 0)
                {
                    var porcentajeInteresAtraso = Convert.ToDecimal(Preferences.Get("PrePorcentajeInteresPorAtraso", "0"));
                    moraCuotasAtrasadas = string.Format("{0:C2}", _prestamoActivo.CuotaPrestamo * cuotasAtrasadas * porcentajeInteresAtraso / 100);
                }
                else
                {
                    cuotasAtrasadas = 0;
                }

                // Formats, for example, as "3.33 de 12".
                cuotasPagadasDe = $"{cuotasPagadas:N2} de {_prestamoActivo.CantidadCuotasPrestamo}";
                return true;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
                return false;
            }
        }

        [RelayCommand]
        async Task Informacion(string mensaje)
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", mensaje, RxAlertType.Success);
        }

        /// <summary>
        /// Only the Jefe role may export. The selected collector's id and name go to the document
        /// service as they are: null when nothing is selected, or -1 for "see all".
        /// </summary>
        [RelayCommand]
        async Task ExportarExcel()
        {
            try
            {
                if (Preferences.Get("PreRolLogueado", "") != "Jefe")
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
                    return;
                }

                var codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
                var idCobrador = CobradorSeleccionado?.IdCobrador;
                await _documentService.CrearReportePagosExcel("ReportePagosRX.xlsx", codUsuario, FechaInicial, FechaFinal, idCobrador, CobradorSeleccionado?.NombreCobrador);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Builds the text statement from the fields set by CalcularValores and opens a WhatsApp
        /// send link. There are four variants, with or without the company header (flag "Y"),
        /// crossed with whether overdue installments exist; only the overdue variants add "=
        /// valorCuotasEnAtraso". mUltimoAbonoInteresMora is appended after the balance and is empty
        /// when the loan has no late-interest payment.
        /// </summary>
        private async Task EnviarEstadoCuentaWhatsappTexto(PrestamoModel _prestamoActivo, string nombreCliente, string numContactoCli)
        {
            try
            {
                var dirEmp = Preferences.Get("PreDireccionEmpresa", "").Replace("#", "No.");
                string msj;
                if (Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y")
                {
                    if (cuotasAtrasadas > 0)
                    {
                        msj = $"{Preferences.Get("PreNombreEmpresa", "")}\n" +
                                 $"{dirEmp}\n" +
                                 $"Tel:{Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
                                 $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                                 $"👤 {AppResources.Sr_a_} {nombreCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                                 $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                                 $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                                 $"✅ {AppResources.Último_pago_realizado_el} {mFechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(mUltimoAbono).ToString("C2")}\n\n" +
                                 $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                                 $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas} = {valorCuotasEnAtraso}\n\n" +
                                 $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{mUltimoAbonoInteresMora}\n\n" +
                                 $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                    }
                    else
                    {
                        msj = $"{Preferences.Get("PreNombreEmpresa", "")}\n" +
                                 $"{dirEmp}\n" +
                                 $"Tel:{Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
                                 $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                                 $"👤 {AppResources.Sr_a_} {nombreCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                                 $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                                 $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                                 $"✅ {AppResources.Último_pago_realizado_el} {mFechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(mUltimoAbono).ToString("C2")}\n\n" +
                                 $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                                 $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas}\n\n" +
                                 $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{mUltimoAbonoInteresMora}\n\n" +
                                 $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                    }
                }
                else
                {
                    if (cuotasAtrasadas > 0)
                    {
                        msj = $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                                 $"👤 {AppResources.Sr_a_} {nombreCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                                 $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                                 $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                                 $"✅ {AppResources.Último_pago_realizado_el} {mFechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(mUltimoAbono).ToString("C2")}\n\n" +
                                 $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                                 $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas} = {valorCuotasEnAtraso}\n\n" +
                                 $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{mUltimoAbonoInteresMora}\n\n" +
                                 $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                    }
                    else
                    {
                        msj = $"*****\n📑 {AppResources.ESTADO_DE_CUENTA}\n*****\n\n" +
                                 $"👤 {AppResources.Sr_a_} {nombreCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{_prestamoActivo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
                                 $"🗓️ {AppResources.Fecha_Inicial} {_prestamoActivo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
                                 $"💰 {AppResources.Valor_del_crédito} {_prestamoActivo.ValorPrestamo.ToString("C2")}\n\n" +
                                 $"✅ {AppResources.Último_pago_realizado_el} {mFechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(mUltimoAbono).ToString("C2")}\n\n" +
                                 $"📊 {AppResources.Cuotas_pagadas} {cuotasPagadasDe}\n\n" +
                                 $"⚠️ {AppResources.Cuotas_atrasadas} {cuotasAtrasadas}\n\n" +
                                 $"💵 {AppResources.Su_nuevo_saldo_es} {valorSaldo.ToString("C2")}{mUltimoAbonoInteresMora}\n\n" +
                                 $"🗓️ {AppResources.Fecha_de_vencimiento} {_prestamoActivo.FechaVencimiento.ToString("dd-MM-yyyy")}";
                    }
                }

                // Only the text is escaped, so the line breaks and emoji survive in the query
                // string; the phone number is inserted as stored.
                Uri uriWhatsapp = new Uri("https://api.whatsapp.com/send?phone=" + numContactoCli + "&text=" + Uri.EscapeDataString(msj));

                await Launcher.OpenAsync(uriWhatsapp);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Builds the image model from the same CalcularValores fields, with the company fields
        /// left blank unless the flag is "Y". After rendering, the "Android only" notice is shown
        /// every time. ValorUltimoPagoMora becomes 0 rather than null when there was no
        /// late-interest payment, because its source field resets to "0".
        /// </summary>
        public async Task EnviarEstadoCuentaWhatsappPng(PrestamoModel _prestamoActivo, string nombreCliente, string numContactoCli)
        {
            try
            {
                var dirEmp = Preferences.Get("PreDireccionEmpresa", "").Replace("#", "No.");
                bool mostrarEmpresaEnEstadoCuenta = Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y";

                var estadoCuentaModel = new EstadoCuentaModel
                {
                    NombreEmpresa = mostrarEmpresaEnEstadoCuenta ? Preferences.Get("PreNombreEmpresa", "") : string.Empty,
                    DireccionEmpresa = mostrarEmpresaEnEstadoCuenta ? dirEmp : string.Empty,
                    TelefonoEmpresa = mostrarEmpresaEnEstadoCuenta ? Preferences.Get("PreTelefonoEmpresa", "") : string.Empty,
                    Cliente = nombreCliente,
                    NumeroPrestamo = _prestamoActivo.IdPrestamo.ToString(),
                    FechaPrestamo = _prestamoActivo.FechaPrestamo,
                    ValorPrestamo = _prestamoActivo.ValorPrestamo,
                    CantidadCuotasPrestamo = _prestamoActivo.CantidadCuotasPrestamo,
                    FechaUltimoPago = mFechaUltimoAbono,
                    ValorUltimoPago = Convert.ToDecimal(mUltimoAbono),
                    FechaUltimoPagoMora = !string.IsNullOrEmpty(mFechaUltimoAbonoInteresMora) ? Convert.ToDateTime(mFechaUltimoAbonoInteresMora) : null,
                    ValorUltimoPagoMora = !string.IsNullOrEmpty(mUltimoAbonoInteresMoraPng) ? Convert.ToDecimal(mUltimoAbonoInteresMoraPng) : null,
                    CuotasPagadas = cuotasPagadas,
                    CuotasAtrasadas = cuotasAtrasadas,
                    ValorCuotasAtrasadas = valorCuotasEnAtraso,
                    Saldo = valorSaldo,
                    FechaVencimiento = _prestamoActivo.FechaVencimiento
                };

                GeneradorImagenEstadoCuenta.GenerarEstadoCuentaPng(estadoCuentaModel);

                await RxAlertHelper.ShowAlertAsync("Info", "Esta función por el momento solo está disponible en Android.", RxAlertType.Success);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Offers three WhatsApp actions for the row's client. Cancelling or dismissing the sheet
        /// returns no matching choice, so nothing runs. Both statement paths need exactly one
        /// active loan: several loans produce an alert, and a failed lookup produces the
        /// no-active-loan alert. A successful lookup with no loans returns without a message.
        /// </summary>
        [RelayCommand]
        async Task OpenWhatsapp(RptPagoModel rptpago)
        {
            try
            {
                try
                {
                    var eleccion = await Shell.Current.DisplayActionSheet(AppResources.Que_quieres_hacer_ ?? "", AppResources.Cancelar ?? "", null, new string[]
                    {
                        "📝 Enviar estado de cuenta (Texto)",
                        "🖼️ Enviar estado de cuenta (Imagen)",
                        "💬 Escribir mensaje",
                    });

                    if (eleccion == "💬 Escribir mensaje")
                    {
                        // The wa.me link opens a chat with the client's number and no prefilled
                        // text.
                        Uri uriWhatsapp = new Uri("https://wa.me/" + rptpago.NumeroContactoCliente);

                        await Launcher.OpenAsync(uriWhatsapp);
                        return;
                    }

                    if (eleccion == "📝 Enviar estado de cuenta (Texto)")
                    {
                        DialogService.ShowLoading($"{AppResources.Generando_estado_de_cuenta__un_momento_por_favor__}", false);

                        var pResp = await ObtenerPrestamosActivos(rptpago.IdCliente);
                        if (pResp.Success)
                        {
                            if (pResp.Data.Count == 1)
                            {
                                var prestamoActivo = pResp.Data[0];
                                if (await CalcularValores(prestamoActivo))
                                {
                                    await EnviarEstadoCuentaWhatsappTexto(prestamoActivo, rptpago.NombresCliente, rptpago.NumeroContactoCliente);
                                }
                            }
                            else if (pResp.Data.Count > 1)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "", RxAlertType.Success);
                            }
                            return;
                        }

                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_no_tiene_crédito_activo ?? "", RxAlertType.Success);
                        return;
                    }

                    if (eleccion == "🖼️ Enviar estado de cuenta (Imagen)")
                    {
                        DialogService.ShowLoading($"{AppResources.Generando_estado_de_cuenta__un_momento_por_favor__}", false);

                        var pResp = await ObtenerPrestamosActivos(rptpago.IdCliente);
                        if (pResp.Success)
                        {
                            if (pResp.Data.Count == 1)
                            {
                                var prestamoActivo = pResp.Data[0];
                                if (await CalcularValores(prestamoActivo))
                                {
                                    await EnviarEstadoCuentaWhatsappPng(prestamoActivo, rptpago.NombresCliente, rptpago.NumeroContactoCliente);
                                }
                            }
                            else if (pResp.Data.Count > 1)
                            {
                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_tiene_varios_créditos_activos__debes_ingresar_por_el_botón_de_Ver_créditos ?? "", RxAlertType.Success);
                            }
                            return;
                        }

                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_no_tiene_crédito_activo ?? "", RxAlertType.Success);
                    }
                }
                catch (Exception ex)
                {
                    await ManejoErrores.MostrarMensajeErrorAsync(ex);
                }
            }
            finally
            {
                DialogService.HideLoading();
            }
        }

        /// <summary>
        /// Passes the ListaRptPagos instance itself under "misPagos", so the map page works on the
        /// same collection this page fills.
        /// </summary>
        [RelayCommand]
        async Task VerEnMapa()
        {
            var mispagos = new Dictionary<string, object>
            {
                { "misPagos", ListaRptPagos }
            };

            await Shell.Current.GoToAsync($"MapaPagosView", true, mispagos);
        }
    }
}
