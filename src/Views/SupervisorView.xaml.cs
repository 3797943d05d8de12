/*
 * Takes a SupervisorViewModel as binding context and runs its ComandoInicialCommand whenever the
 * page appears, whether for the first time or again.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class SupervisorView : ContentPage
{
    readonly SupervisorViewModel _viewModel;

    public SupervisorView(SupervisorViewModel vm)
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
