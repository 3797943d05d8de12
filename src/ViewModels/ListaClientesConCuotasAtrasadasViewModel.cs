/*
 * Finds, for the route received through Shell navigation, the loans whose clients are behind on
 * installments, and offers per-client actions: open the payment screen, WhatsApp, a phone call or
 * the map. The initial command loads only while the list is empty. It fetches the route's loans
 * with their due dates, then all payments for those loan ids in one request. It then computes in
 * parallel, for each loan, the number of past due dates minus the installments covered by "Pago a
 * cuota" payments. Loans with a positive result are listed most-behind first and their
 * SaldoAtrasado is summed; if none qualify, an alert is shown and the page navigates back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.Communication;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace JALRONO.ViewModels
{
    [QueryProperty("Ruta", "miRuta")]
    public partial class ListaClientesConCuotasAtrasadasViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by Shell from the "miRuta" query parameter; its IdRuta filters the loan request and
        /// its NombreRuta appears in the no-results alert.
        /// </summary>
        [ObservableProperty]
        private RutaModel ruta;

        /// <summary>
        /// Filled only by ObtenerClientesConCuotasAtrasadas; because ComandoInicial loads only
        /// while this is empty, returning to the page does not reload it.
        /// </summary>
        public ObservableCollection<PrestamosYFechasDePagoModel> ListaClientes { get; set; } = new();

        /// <summary>
        /// Read by IrAPagoView, which dereferences it without a null check, so a row must be
        /// selected before that command runs.
        /// </summary>
        [ObservableProperty]
        private PrestamosYFechasDePagoModel prestamoSeleccionado;

        /// <summary>
        /// Assigned only when at least one late loan is found, so an empty result leaves the
        /// previous value, initially 0.
        /// </summary>
        [ObservableProperty]
        private decimal sumaTotalSaldoAtrasado;

        private readonly PrestamoService _prestamoService;

        private readonly PagoService _pagoService;


        public ListaClientesConCuotasAtrasadasViewModel(PrestamoService prestamoService, PagoService pagoService)
        {
            Title = "Créditos con cuotas atrasadas";
            _prestamoService = prestamoService;
            _pagoService = pagoService;
        }

        /// <summary>
        /// The finally hides the loading dialog, which ObtenerClientesConCuotasAtrasadas also hides
        /// in its own finally.
        /// </summary>
        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                if (!ListaClientes.Any())
                {
                    await ObtenerClientesConCuotasAtrasadas(Ruta);                    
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

        [RelayCommand]
        async Task IrAPagoView()
        {
            // PosicionCliente is converted with Convert.ToInt32, while IdPrestamo is passed
            // through unchanged here but parsed with int.Parse below, which throws FormatException
            // for a non-numeric id.
            ClienteModel cliente = new ClienteModel
            {
                IdCliente = PrestamoSeleccionado.IdCliente,
                NumDocCliente = PrestamoSeleccionado.NumDocCliente,
                NombresCliente = PrestamoSeleccionado.NombresCliente,
                ApellidosCliente = PrestamoSeleccionado.ApellidosCliente,
                DireccionCliente = PrestamoSeleccionado.DireccionCliente,
                NumeroContactoCliente = PrestamoSeleccionado.NumeroContactoCliente,
                Nota = PrestamoSeleccionado.Nota,
                IdRuta = PrestamoSeleccionado.IdRuta,
                NombreRuta = PrestamoSeleccionado.NombreRuta,
                CodigoUsuarioCreador = PrestamoSeleccionado.CodigoUsuarioCreador,
                IdCobrador = PrestamoSeleccionado.IdCobrador,
                Saldo = PrestamoSeleccionado.Saldo,
                IdPrestamo = PrestamoSeleccionado.IdPrestamo,
                PosicionCliente = Convert.ToInt32(PrestamoSeleccionado.PosicionCliente)
            };

            // The loan's Saldo comes from SaldoPrestamo, whereas the client's Saldo above comes
            // from Saldo.
            PrestamoModel prestamo = new PrestamoModel
            {
                IdCliente = PrestamoSeleccionado.IdCliente,
                ModalidadPrestamo = PrestamoSeleccionado.ModalidadPrestamo,
                FechaPrestamo = PrestamoSeleccionado.FechaPrestamo,
                ValorPrestamo = PrestamoSeleccionado.ValorPrestamo,
                Interes = PrestamoSeleccionado.Interes,
                CantidadCuotasPrestamo = PrestamoSeleccionado.CantidadCuotasPrestamo,
                CuotaPrestamo = PrestamoSeleccionado.CuotaPrestamo,
                TotalPagarPrestamo = PrestamoSeleccionado.TotalPagarPrestamo,
                EstadoPrestamo = PrestamoSeleccionado.EstadoPrestamo,
                FechaLiquidacion = PrestamoSeleccionado.FechaLiquidacion,
                TipoCobro = PrestamoSeleccionado.TipoCobro,
                CodigoUsuarioCreador = PrestamoSeleccionado.CodigoUsuarioCreador,
                IdCobrador = PrestamoSeleccionado.IdCobrador,
                FechaVencimiento = PrestamoSeleccionado.FechaVencimiento,
                IdPrestamo = int.Parse(PrestamoSeleccionado.IdPrestamo),
                Saldo = PrestamoSeleccionado.SaldoPrestamo
            };

            // Shell hands these objects, under these keys, to the page registered at the PagoView
            // route.
            var navigationParameter = new Dictionary<string, object>
            {
                { "miCliente", cliente },
                { "miPrestamo", prestamo }
            };
            await Shell.Current.GoToAsync($"PagoView", true, navigationParameter);
        }

        [RelayCommand]
        async Task OpenWhatsapp(PrestamosYFechasDePagoModel _cliente)
        {
            try
            {
                // The stored contact number is put into the wa.me link as is, with no
                // reformatting; a failure to open is shown through ManejoErrores.
                await Launcher.OpenAsync($"https://wa.me/{_cliente.NumeroContactoCliente}");
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        /// <summary>
        /// Static, so it touches no view-model state; when the device cannot dial, nothing happens.
        /// </summary>
        [RelayCommand]
        public static void Llamar(PrestamosYFechasDePagoModel _cliente)
        {
            try
            {
                if (PhoneDialer.Default.IsSupported)
                {
                    PhoneDialer.Default.Open(_cliente.NumeroContactoCliente);
                }
            }
            catch (Exception e)
            {
                // The method is synchronous, so the error display is started without awaiting it.
                _ = ManejoErrores.MostrarMensajeErrorAsync(e);
            }
        }

        [RelayCommand]
        async Task VerEnMapa(ClienteModel _cliente)
        {
            // A coordinate of exactly 0 on either axis counts as not yet marked, so no map
            // navigation happens.
            if (_cliente.Latitud == 0 || _cliente.Longitud == 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.El_cliente_aún_no_tiene_marcada_su_coordenada__recuerda_marcar_la_coordenada_en_el_punto_donde_se_encuentra_el_cliente_, RxAlertType.Success);
            }
            else
            {
                var navigationParameter = new Dictionary<string, object>
                {
                    { "miCliente", _cliente }
                };
                await Shell.Current.GoToAsync($"MapaView", true, navigationParameter);
            }
        }

        async Task ObtenerClientesConCuotasAtrasadas(RutaModel miRuta)
        {
            DialogService.ShowLoading(AppResources.Obteniendo_créditos_con_cuotas_atrasadas__un_momento_por_favor__, false);

            try
            {
                // Collectors query under their boss's code from PreCodigoJefe; every other role
                // uses its own code. A missing preference yields an empty string.
                var codUsuarioLogueado = Preferences.Get("PreRolLogueado", "") == "Cobrador" ? Preferences.Get("PreCodigoJefe", "") : Preferences.Get("PreCodUsuarioLogueado", "");
                BaseResponse<List<PrestamosYFechasDePagoModel>> datosPrestamos = await _prestamoService.ObtenerPrestamosYFechasDePagoPorCodigoUsuarioCreador(codUsuarioLogueado, miRuta.IdRuta);

                // A null response and an empty list are handled alike; return still runs the
                // finally, which hides the loading dialog.
                if (datosPrestamos?.Data == null || !datosPrestamos.Data.Any())
                {
                    await MostrarMensajeNoMorosos();
                    return;
                }

                // Each row is copied into a fresh model with PagosAtrasados reset to 0 before it
                // is recomputed below.
                List<PrestamosYFechasDePagoModel> prestamos = datosPrestamos.Data.Select(p => new PrestamosYFechasDePagoModel
                {
                    NumDocCliente = p.NumDocCliente,
                    NombresCliente = p.NombresCliente,
                    ApellidosCliente = p.ApellidosCliente,
                    DireccionCliente = p.DireccionCliente,
                    NumeroContactoCliente = p.NumeroContactoCliente,
                    PosicionCliente = p.PosicionCliente,
                    Nota = p.Nota,
                    IdRuta = p.IdRuta,
                    NombreRuta = p.NombreRuta,
                    IdPrestamo = p.IdPrestamo,
                    Fechas = p.Fechas,
                    Saldo = p.Saldo,
                    PagosAtrasados = 0,
                    IdCliente = p.IdCliente,
                    ModalidadPrestamo = p.ModalidadPrestamo,
                    FechaPrestamo = p.FechaPrestamo,
                    ValorPrestamo = p.ValorPrestamo,
                    Interes = p.Interes,
                    CantidadCuotasPrestamo = p.CantidadCuotasPrestamo,
                    CuotaPrestamo = p.CuotaPrestamo,
                    TotalPagarPrestamo = p.TotalPagarPrestamo,
                    EstadoPrestamo = p.EstadoPrestamo,
                    FechaLiquidacion = p.FechaLiquidacion,
                    TipoCobro = p.TipoCobro,
                    CodigoUsuarioCreador = p.CodigoUsuarioCreador,
                    IdCobrador = p.IdCobrador,
                    FechaVencimiento = p.FechaVencimiento,
                    SaldoPrestamo = p.SaldoPrestamo
                }).ToList();

                // All ids go into one batch payment request, so there is no separate call per
                // loan.
                List<string> idsDePrestamos = prestamos.Select(p => p.IdPrestamo.ToString()).ToList();

                var listaDePagos = await _pagoService.ObtenerPagosPorIdsPrestamos(idsDePrestamos);
                var todosLosPagos = listaDePagos;

                var clientesAtrasados = new ConcurrentBag<PrestamosYFechasDePagoModel>();

                // Each iteration writes only to its own item, and matches are collected in a
                // ConcurrentBag because several iterations can add at once; the bag's order is
                // undefined, hence the sort below.
                await Parallel.ForEachAsync(prestamos, async (item, _) =>
                {
                    // Fechas is a comma-separated list of dates, each parsed with
                    // Convert.ToDateTime under the current culture.
                    var fechasDePago = item.Fechas.Split(',');
                    // Installments paid can be fractional: payments of 50 and 25 against a
                    // CuotaPrestamo of 50 give 1.5. A CuotaPrestamo of 0 makes the decimal
                    // division throw DivideByZeroException.
                    decimal cuotasPagadas = todosLosPagos.Data
                        .Where(p => p.IdPrestamo == Convert.ToInt32(item.IdPrestamo))
                        .Where(p => p.TipoPago == "Pago a cuota")
                        .Sum(p => p.ValorPago) / item.CuotaPrestamo;

                    // Only dates strictly before today count, so an installment due today is not
                    // yet late.
                    int pagosARealizarHastaLaFecha = fechasDePago.Select(fecha => Convert.ToDateTime(fecha)).Count(fecha => fecha.Date < DateTime.Now.Date);
                    // With 4 past due dates and 1.5 installments paid, PagosAtrasados is 2.5;
                    // paying ahead makes it negative.
                    item.PagosAtrasados = pagosARealizarHastaLaFecha - cuotasPagadas;

                    // Zero or negative values, meaning up to date or paid ahead, are left out.
                    if (item.PagosAtrasados > 0)
                    {
                        clientesAtrasados.Add(item);
                    }
                });

                if (clientesAtrasados.Any())
                {
                    // Cleared first so a reload cannot duplicate rows.
                    ListaClientes.Clear();
                    // Most-behind first, for example 2.5 before 1; the order of ties follows the
                    // bag's undefined order.
                    foreach (var cliente in clientesAtrasados.OrderByDescending(c => c.PagosAtrasados))
                    {
                        ListaClientes.Add(cliente);
                    }

                    // Calcular la suma total del saldo atrasado
                    SumaTotalSaldoAtrasado = clientesAtrasados.Sum(c => c.SaldoAtrasado);
                }
                else
                {
                    // Loans existed, but none had a positive PagosAtrasados.
                    await MostrarMensajeNoMorosos();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the services, the date parsing or the parallel loop all end up
                // here.
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                DialogService.HideLoading();
            }
        }

        /// <summary>
        /// Used both when the service returns no loans and when none of them are late.
        /// </summary>
        private async Task MostrarMensajeNoMorosos()
        {
            await RxAlertHelper.ShowAlertAsync("Resultado de búsqueda", $"No se encontraron créditos con cuotas atrasadas en {Ruta.NombreRuta}.", RxAlertType.Success);
            // ".." pops back to the previous page once the user dismisses the alert.
            await Shell.Current.GoToAsync("..");
        }
    }
}
