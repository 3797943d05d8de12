/*
 * Binds the page to its view model and runs the start-up command on each appearance. A row
 * button's tap becomes a credits navigation for that row's client.
 */
using JALRONO.Models;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaClientesConCreditosVencidosView : ContentPage
{
    private readonly ListaClientesConCreditosVencidosViewModel _vm;

    public ListaClientesConCreditosVencidosView(ListaClientesConCreditosVencidosViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.ComandoInicialCommand.Execute(null);
    }

    // IrAListaCreditosViewCommand reads ClienteSeleccionado, so the row's client is selected first.
    private void VerCreditos_Clicked(object? sender, EventArgs e)
    {
        // The sender's BindingContext must be a ClienteModel; any other type makes this cast
        // throw.
        _vm.ClienteSeleccionado = (ClienteModel)((BindableObject)sender!).BindingContext;
        _vm.IrAListaCreditosViewCommand.Execute(null);
    }
}
