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
        // The start-up command appends the routes to ListaRutas without clearing it, so it runs
        // only while the list is empty.
        if (_vm.ListaRutas.Count == 0)
            _vm.ComandoInicialCommand.Execute(null);
    }
}
