/*
 * Binds the page to its injected view model and runs ComandoInicialCommand on every appearance, so
 * returning to the page repeats the model's start-up work.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaMovimientosCajaView : ContentPage
{
    readonly ListaMovimientosCajaViewModel _viewModel;

    public ListaMovimientosCajaView(ListaMovimientosCajaViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
