/*
 * Binds the page to its view model and runs the start-up command on each appearance. A row
 * button's tap becomes a payment navigation for that row's loan.
 */
using JALRONO.Models;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaClientesConCuotasAtrasadasView : ContentPage
{
    private readonly ListaClientesConCuotasAtrasadasViewModel _vm;

    public ListaClientesConCuotasAtrasadasView(ListaClientesConCuotasAtrasadasViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.ComandoInicialCommand.Execute(null);
    }

    // IrAPagoViewCommand reads PrestamoSeleccionado, so the row's loan is selected first.
    private void Pagar_Clicked(object? sender, EventArgs e)
    {
        // The sender's BindingContext must be a PrestamosYFechasDePagoModel; any other type makes
        // this cast throw.
        _vm.PrestamoSeleccionado = (PrestamosYFechasDePagoModel)((BindableObject)sender!).BindingContext;
        _vm.IrAPagoViewCommand.Execute(null);
    }
}
