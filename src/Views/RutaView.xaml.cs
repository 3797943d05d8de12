/*
 * Takes its view model through the constructor, makes it the page's binding source, and runs its
 * start-up command whenever the page is shown.
 */
using JALRONO.Models;
using JALRONO.ViewModels;
using Syncfusion.Maui.Popup;

namespace JALRONO.Views;

public partial class RutaView : ContentPage
{
    private readonly RutaViewModel _viewModel;

    public RutaView(RutaViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first, and passes no parameter.
        _viewModel.ComandoInicialCommand.Execute(null!);
    }
    private void PkrCobradores_SelectedIndexChanged(object? sender, EventArgs e)
    {

    }
    private void SetBannerId()
    {
    }
}
