/*
 * Shows the payments of one loan and lets the user delete, edit or share them. The client and loan
 * arrive as Shell query parameters. Deleting passes role, permission, payment-date and
 * cash-closing checks before the service call. The balances returned by the service are copied
 * into Prestamo and Cliente, broadcast with WeakReferenceMessenger, and the list is reloaded.
 * Sharing builds a PDF with a logo, writes it to the cache directory and opens the share sheet.
 * IrAPagoView packs the selected payment into an RptPagoModel and navigates to EditPagoView.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;
using RxAlertType = JALRONO.Helpers.Enums.RX.Helpers.RxAlertType;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(Cliente), "miCliente")]
[QueryProperty(nameof(Prestamo), "miPrestamo")]
public partial class ListaPagosViewModel : BaseViewModel
{
    #region Properties

    /// <summary>
    /// Filled by Shell from the "miCliente" parameter; its Saldo is overwritten after a payment is
    /// deleted.
    /// </summary>
    [ObservableProperty]
    ClienteModel cliente;

    /// <summary>
    /// Filled by Shell from the "miPrestamo" parameter; its IdPrestamo keys the payment query, so
    /// it is expected to be set before ComandoInicial runs.
    /// </summary>
    [ObservableProperty]
    PrestamoModel prestamo;

    /// <summary>
    /// Rebuilt in full on each load, ordered by IdPago from highest to lowest.
    /// </summary>
    public ObservableCollection<PagoModel> ListaPagos { get; } = new();

    #endregion

    #region Services
    private ClienteService _clienteService;
    private PagoService _pagoService;
    private PrestamoService _prestamoService;
    private decimal _nuevoSaldo;

    #endregion

    #region Constructor

    public ListaPagosViewModel(ClienteService clienteService, PagoService pagoService, PrestamoService prestamoService)
    {
        _clienteService = clienteService;
        _pagoService = pagoService;
        _prestamoService = prestamoService;
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task ComandoInicial()
    {
        try
        {
            Title = AppResources.Lista_de_pagos ?? "";

            await ObtenerPagosPorIdPrestamo();
        }
        catch (Exception ex)
        {
            // Mostrar mensaje de error
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task EliminarPagoV2(PagoModel miPago)
    {
        // Supervisors are stopped before the try block, so no other check runs for them.
        if (Preferences.Get("PreRolLogueado", string.Empty) == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);
            return;
        }

        try
        {
            // Cobrador
            if (Preferences.Get("PreRolLogueado", string.Empty) == "Cobrador")
            {
                // For the Cobrador role, only an explicit "N" denies deletion; any other value,
                // including a missing preference, lets it continue.
                if (Preferences.Get("PreEliminaPagosDiaActual", string.Empty) == "N")
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Permiso_denegado_ ?? "",
                        AppResources.Para_poder_eliminar_pagos__debes_solicitar_al_administrador_que_te_habilite_el_permiso ?? "",
                        RxAlertType.Success);
                    return;
                }

                // Compares local calendar dates only. A payment dated yesterday at 23:59 has a
                // Date earlier than today, so it is denied.
                if (miPago.FechaPago.Date < DateTime.Now.Date)
                {
                    await RxAlertHelper.ShowAlertAsync(
                        AppResources.Permiso_denegado_ ?? "",
                        AppResources.Solo_puedes_eliminar_pagos_del_día_de_hoy ?? "",
                        RxAlertType.Success);
                    return;
                }
            }

            // Cierre de caja
            DateTime fechaUltimoCierre = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue);
            // Blocks deletion once a cash closing is dated today or later. The default
            // DateTime.MinValue means no closing is stored, so the check passes. The alert text
            // depends on whether the role is "Jefe".
            if (fechaUltimoCierre.Date >= DateTime.Now.Date)
            {
                bool esJefe = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe";

                await RxAlertHelper.ShowAlertAsync(
                    AppResources.Alerta ?? "",
                    esJefe
                        ? AppResources.Ya_se_realizó_cierre_admin ?? ""
                        : AppResources.Ya_se_realizó_cierre_cobrador ?? "",
                    RxAlertType.Success);
                return;
            }

            // Confirmación
            bool confirmar = await Shell.Current.DisplayAlertAsync(
                AppResources.Eliminación_de_registro ?? "",
                AppResources.Seguro_deseas_eliminar_este_pago_ ?? "",
                AppResources.Aceptar ?? "",
                AppResources.Cancelar ?? "");

            if (!confirmar)
            {
                return;
            }

            // The loading overlay is hidden both on the normal path and in the catch block, so it
            // is not left on screen after an exception.
            DialogService.ShowLoading(
                AppResources.Eliminando_el_pago_y_actualizando_el_saldo_del_cliente__un_momento_por_favor__ ?? "",
                false);


            var respuestaEliminaPago = await _pagoService.EliminarPagoV2(miPago);

            // The local objects are updated only when the call succeeded and returned data. The
            // new loan status, settlement date and balances are then sent to any registered
            // message recipients.
            if (respuestaEliminaPago.Success && respuestaEliminaPago.Data is not null)
            {
                Prestamo.Saldo = respuestaEliminaPago.Data.SaldoPrestamo;
                Prestamo.EstadoPrestamo = respuestaEliminaPago.Data.EstadoPrestamo;
                Prestamo.FechaLiquidacion = respuestaEliminaPago.Data.FechaLiquidacion;
                WeakReferenceMessenger.Default.Send(new SendCreditoMessage(this.Prestamo));//Envia Prestamo actualizado

                Cliente.Saldo = respuestaEliminaPago.Data.SaldoCliente;
                WeakReferenceMessenger.Default.Send(new SendClienteMessage(this.Cliente)); //Envía cliente actualizado
            }

            DialogService.HideLoading();

            // The service message is shown whether or not the call succeeded, and then the list is
            // reloaded from the server.
            await ShowMessageHelper.ShowMessage(respuestaEliminaPago.Message);

           
            await ObtenerPagosPorIdPrestamo();
        }
        catch (Exception ex)
        {
            DialogService.HideLoading();
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }



    [RelayCommand]
    private async Task CompartirReportePagos()
    {
        try
        {
            // Null-conditional access turns a missing Cliente or Prestamo into null text fields
            // instead of an exception. "C2" formats amounts as currency in the current culture.
            var documento = new ReportePagosDocument
            {
                NombreCliente = Cliente?.NombreCompletoCliente,
                NumeroCreditoTexto = Prestamo?.IdPrestamo.ToString(),
                ValorCreditoTexto = Prestamo?.ValorPrestamo.ToString("C2"),
                SaldoTexto = Prestamo?.Saldo.ToString("C2"),
                Pagos = ListaPagos.ToList(),
                LogoBytes = await CargarLogoClienteOEmpresaAsync(),
            };

            var bytes = documento.Generar();

            // The file name contains the loan id and a yyyyMMddHHmmss timestamp, so exports made
            // in different seconds do not overwrite each other.
            var ruta = Path.Combine(FileSystem.CacheDirectory, $"ReportePagos_{Prestamo?.IdPrestamo}_{DateTime.Now:yyyyMMddHHmmss}.pdf");

            File.WriteAllBytes(ruta, bytes);

            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Reporte de pagos",
                File = new ShareFile(ruta)
            });
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// The stored preference is tried first as an existing local file path, then as an absolute URI
    /// downloaded with a new HttpClient. If it fits neither, or any step throws, control falls
    /// through to the packaged "marcaagua.png". Null is returned only if reading that file fails
    /// too.
    /// </summary>
    private static async Task<byte[]?> CargarLogoClienteOEmpresaAsync()
    {
        // Intenta URL guardada en preferences
        try
        {
            var url = Preferences.Get("PreRutaLogoEmpresaEstadoCuenta", string.Empty);
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (File.Exists(url))
                    return await File.ReadAllBytesAsync(url);

                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    using var client = new HttpClient();
                    return await client.GetByteArrayAsync(uri);
                }
            }
        }
        catch { }

        // Fallback al logo local de la app
        try
        {
            using var logoStream = await FileSystem.OpenAppPackageFileAsync("marcaagua.png");
            using var ms = new MemoryStream();
            await logoStream.CopyToAsync(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    [RelayCommand]

    private async Task IrAPagoView(PagoModel _miPago)
    {
        string _preRolLogueado = Preferences.Get("PreRolLogueado", string.Empty);
        

        if (_preRolLogueado == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
            return;
        }

        DateTime _preFechaUltimoCierreDeCaja = Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue);
        if (_preFechaUltimoCierreDeCaja.Date >= DateTime.Now.Date)
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Ya_se_realizó_cierre_admin ?? "", RxAlertType.Success);

            return;
        }

        // Combines the payment's own fields with balances taken from Prestamo; SaldoCliente is
        // read from Prestamo, not from Cliente.
        RptPagoModel _rptPagoSeleccionado = new RptPagoModel()
        {
            IdPago = _miPago.IdPago,
            IdPrestamo = _miPago.IdPrestamo,
            SaldoPrestamo = this.Prestamo.Saldo,
            FechaPago = _miPago.FechaPago,
            IdCliente = this.Prestamo.IdCliente,
            SaldoCliente = this.Prestamo.SaldoCliente,
            TipoPago = _miPago.TipoPago,
            ValorPago = _miPago.ValorPago,
            NotaPago = _miPago.NotaPago,
            MetodoPago = _miPago.MetodoPago,
            CodigoUsuarioCreador = _miPago.CodigoUsuarioCreador,
            IdCobrador = _miPago.IdCobrador,
            FechaCreacion = _miPago.FechaCreacion,           
        };

        //Envia datos a la vista de edición del pago
        Dictionary<string, object> _parametroPago = new Dictionary<string, object>
            {
                { "miPago", _rptPagoSeleccionado },
                { "miPrestamo", this.Prestamo },
                { "miCliente", this.Cliente }
            };
        // The payment, loan and client are passed as navigation parameters; false turns off the
        // navigation animation.
        await Shell.Current.GoToAsync($"EditPagoView", false, _parametroPago);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns at once while a load is already running. Otherwise it clears the list before
    /// fetching, so repeated calls do not add the same payments twice. The clear happens before
    /// IsBusy is set.
    /// </summary>
    private async Task ObtenerPagosPorIdPrestamo()
    {
        if (IsBusy)
        {
            return;
        }

        //Para evitar que se dupliquen registros en la lista ListaPagos
        if (ListaPagos.Any())
        {
            ListaPagos.Clear();
        }

        try
        {
            IsBusy = true;

            BaseResponse<List<PagoModel>> _respuestaListaPagos = await _pagoService.ObtenerPagosPorIdPrestamo(Prestamo.IdPrestamo.ToString());

            if (_respuestaListaPagos.Success)
            {
                // Sorting by IdPago descending puts the highest ids first.
                foreach (var item in _respuestaListaPagos.Data.OrderByDescending(x => x.IdPago))
                {
                    ListaPagos.Add(item);
                }
                              
            }
            else
            {
                // When the reply is unsuccessful, the user sees an alert and Shell goes back to
                // the previous page.
                await RxAlertHelper.ShowAlertAsync(":(", AppResources.No_existen_pagos_asociados_a_este_crédito ?? "", RxAlertType.Success);

                //Regresa a la vista anterior
                await Shell.Current.GoToAsync("..");
            }
        }
        catch (Exception ex)
        {
            // Mostrar mensaje de error
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion
}
