/*
 * Binds an injected view model and, whenever the page appears, notifies the shell and then runs
 * the view model's initial command.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ProgramaReferidosInicioView : ContentPage
{
    private readonly ProgramaReferidosInicioViewModel _vm;

    public ProgramaReferidosInicioView(ProgramaReferidosInicioViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // This step is skipped when the current shell is not an AppShell, but the initial command
        // still runs.
        if (Shell.Current is AppShell appShell)
        {
            appShell.MarcarReferidosVisitados();
        }

        _vm.ComandoInicialCommand.Execute(null);
    }
}
