/*
 * Binds the page to its injected view model and runs the model's start-up command again each time
 * the page appears.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class EmpresaView : ContentPage
{
    readonly EmpresaViewModel _viewModel;

    public EmpresaView(EmpresaViewModel vm)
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
