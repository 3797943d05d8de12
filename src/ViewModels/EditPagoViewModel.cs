using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(RptPago), "miPago")]
[QueryProperty(nameof(Prestamo), "miPrestamo")]
[QueryProperty(nameof(Cliente), "miCliente")]
public partial class EditPagoViewModel : BaseViewModel
{
    /// <summary>
    /// Shell fills RptPago, Prestamo and Cliente from the query keys above; RptPago must be set
    /// before ComandoInicial runs.
    /// </summary>
    [ObservableProperty]
    RptPagoModel rptPago;

    [ObservableProperty]
    PrestamoModel prestamo;

    [ObservableProperty]
    ClienteModel cliente;

    // Campos editables
    [ObservableProperty]
    DateTime fecha;

    [ObservableProperty]
    decimal valor;

    [ObservableProperty]
    string nota;

    [ObservableProperty]
    string metodoPago;

    [ObservableProperty]
    string textoBoton;

    private readonly PagoService _pagoService;
    private readonly PrestamoService _prestamoService;
    private readonly ClienteService _clienteService;

    public EditPagoViewModel(PagoService pagoService, PrestamoService prestamoService, ClienteService clienteService)
    {
        _pagoService = pagoService;
        _prestamoService = prestamoService;
        _clienteService = clienteService;
    }

    /// <summary>
    /// Any exception while loading the fields is shown to the user instead of propagating.
    /// </summary>
    [RelayCommand]
    private async Task ComandoInicial()
    {
        try {
            Title = AppResources.Actualizar_Pago ?? "";
            TextoBoton = AppResources.Guardar_cambios ?? "";
            CargarCampos();
        }
        catch (Exception ex) {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task EditarPago()
    {
        try {
            
            // The loading dialog opens inside the try, so the finally block closes it even if
            // building the model throws.
            DialogService.ShowLoading(AppResources.Actualizando_el_pago_y_el_saldo_del_cliente__un_momento_por_favor__ ?? "", false);

            // Ids and payment type are copied from the report unchanged; only date, amount, note
            // and method come from the editable fields.
            var miPago = new PagoModel()
            {
                IdPago = RptPago.IdPago,
                IdPrestamo = RptPago.IdPrestamo,
                FechaPago = Fecha,
                TipoPago = RptPago.TipoPago,
                ValorPago = Valor,
                NotaPago = Nota,
                MetodoPago = MetodoPago
            };

            // --- ACTUALIZACIÓN SINCRONIZADA (SERVIDOR Y LOCAL) ---
            var baseResponse = await _pagoService.ActualizarPagoV2(miPago);

            // Si el servidor devolvió los saldos actualizados, refrescamos la UI inmediatamente
            if (baseResponse.Success && baseResponse.Data != null)
            {
                // 1. Actualizar el objeto Préstamo visible
                Prestamo.Saldo = baseResponse.Data.SaldoPrestamo;
                // Prestamo and Cliente are dereferenced only here, after a successful reply that
                // carries data; otherwise the local balances stay as they were.
                Prestamo.EstadoPrestamo = baseResponse.Data.EstadoPrestamo;
                Prestamo.FechaLiquidacion = baseResponse.Data.FechaLiquidacion;
                // The objects are changed in place and then sent, so recipients of these messages
                // receive the updated values.
                WeakReferenceMessenger.Default.Send(new SendCreditoMessage(Prestamo));

                // 2. Actualizar el objeto Cliente visible (mensaje de cliente)
                Cliente.Saldo = baseResponse.Data.SaldoCliente;
                WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
            }
            // ----------------------------------------------------

            await ShowMessageHelper.ShowMessage(baseResponse.Message);

            // The page is left whether or not the update succeeded; the reply's message is the
            // only feedback.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex) {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally {
            // This runs after the navigation and after any error message, so the dialog closes on
            // every path.
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Only MetodoPago gets a fallback; a null note or other value is copied as it is.
    /// </summary>
    private void CargarCampos()
    {
        Fecha = RptPago.FechaPago;
        Valor = RptPago.ValorPago;
        Nota = RptPago.NotaPago;
        // Aseguramos que MetodoPago no sea null para el Picker
        MetodoPago = RptPago.MetodoPago ?? "Efectivo";
    }

    
    private async Task ActualizarSaldoEnCredito()
    {
        try
        {
            // 1. Calcular el nuevo saldo a partir del saldo del préstamo en el reporte
            // Si pagué MÁS, la deuda baja; si pagué MENOS, la deuda sube.
            decimal nuevoSaldoPrestamo = RptPago.SaldoPrestamo + RptPago.ValorPago - Valor;

            // 2. Construir el paquete para el Back-end
            var miPrestamo = new PrestamoModel();
            miPrestamo.IdPrestamo = RptPago.IdPrestamo;
            miPrestamo.Saldo = nuevoSaldoPrestamo; // Enviamos el total ya calculado

            // 3. Lógica de Finalización (Si el saldo <= 0)
            if (nuevoSaldoPrestamo <= 0)
            {
                miPrestamo.Saldo = 0;
                miPrestamo.EstadoPrestamo = 1; // Finalizado
                miPrestamo.FechaLiquidacion = Prestamo?.FechaLiquidacion ?? DateTime.Today;
            }
            else
            {
                // Si antes estaba finalizado y ahora debe más (ej: bajé un pago a 0)
                miPrestamo.EstadoPrestamo = 0; // Activo
                miPrestamo.FechaLiquidacion = null;
            }

            // 4. Enviar al servidor
            await _prestamoService.ActualizarSaldoEnPrestamo(miPrestamo);

            // 5. Actualizar la memoria local con el saldo enviado
            Prestamo.Saldo = miPrestamo.Saldo;
            Prestamo.EstadoPrestamo = miPrestamo.EstadoPrestamo;
            Prestamo.FechaLiquidacion = miPrestamo.FechaLiquidacion;

            WeakReferenceMessenger.Default.Send(new SendCreditoMessage(Prestamo));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    
    private async Task ActualizarSaldoEnCliente()
    {
        try
        {
            // 1. Calculamos el cambio (Delta): ValorAnterior - ValorNuevo
            decimal deltaPago = RptPago.ValorPago - Valor;

            // 2. Calculamos el nuevo saldo a partir del saldo del cliente en el reporte
            decimal nuevoSaldoCliente = RptPago.SaldoCliente + deltaPago;

            // 3. Enviar el valor absoluto al servidor
            var miCliente = new ClienteModel();
            miCliente.IdCliente = RptPago.IdCliente;
            miCliente.Saldo = nuevoSaldoCliente; // Enviamos el resultado, no el deltaPago

            await _clienteService.ActualizarSaldoEnCliente(miCliente);

            // 4. Actualizar la memoria local
            Cliente.Saldo = nuevoSaldoCliente;

            WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }
}
