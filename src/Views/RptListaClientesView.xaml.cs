/*
 * Binds to the RptListaClientesViewModel it is constructed with and, on every appearance, runs
 * that view model's ComandoInicialCommand without a parameter.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptListaClientesView : ContentPage
{
    readonly RptListaClientesViewModel _viewModel;

    public RptListaClientesView(RptListaClientesViewModel vm)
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
