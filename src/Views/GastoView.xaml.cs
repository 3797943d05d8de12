/*
 * Binds the page to the view model it receives and executes ComandoInicialCommand on every
 * appearance, not only the first one.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class GastoView : ContentPage
{
    readonly GastoViewModel _viewModel;

    public GastoView(GastoViewModel vm)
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
