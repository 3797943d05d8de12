/*
 * Uses the RptBalanceCarteraViewModel it is given as binding context, keeping a reference so
 * OnAppearing can run its ComandoInicialCommand.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptBalanceCarteraView : ContentPage
{
    readonly RptBalanceCarteraViewModel _viewModel;

    public RptBalanceCarteraView(RptBalanceCarteraViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This runs on each appearance, not only the first.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
