/*
 * Shows a page bound to a constructor-supplied view model, and runs that view model's initial
 * command each time the page appears.
 */
using Microsoft.Maui.Controls;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptCarteraVencidaView : ContentPage
{
    readonly RptCarteraVencidaViewModel _viewModel;

    public RptCarteraVencidaView(RptCarteraVencidaViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This runs on every appearance, including returns to the page, not just the first
        // showing.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
