/*
 * Holds the ProgramaReferidosDashboardViewModel passed in as its binding context; whenever the
 * page comes on screen, OnAppearing executes that view model's ComandoInicialCommand.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ProgramaReferidosDashboardView : ContentPage
{
    private readonly ProgramaReferidosDashboardViewModel _vm;

    public ProgramaReferidosDashboardView(ProgramaReferidosDashboardViewModel vm)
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
