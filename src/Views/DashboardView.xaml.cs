/*
 * Keeps the given view model as both field and binding context and runs its start-up command
 * whenever the page appears.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class DashboardView : ContentPage
{
    private readonly DashboardViewModel _vm;

    public DashboardView(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.ComandoInicialCommand.Execute(null);
    }
}
