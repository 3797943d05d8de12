/*
 * The RptCuotasAtrasadasViewModel passed to the constructor becomes the binding context, and its
 * ComandoInicialCommand is executed each time the page appears.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptCuotasAtrasadasView : ContentPage
{
    readonly RptCuotasAtrasadasViewModel _viewModel;

    public RptCuotasAtrasadasView(RptCuotasAtrasadasViewModel vm)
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
