/*
 * Code-behind for a page whose checkbox hands each checked change to the injected view model's
 * acceptance command; that view model is also the binding context.
 */
namespace JALRONO.Views;



public partial class TerminosYCondicionesView : ContentPage
{
    private ViewModels.TerminosYCondicionesViewModel _viewModel;

    public TerminosYCondicionesView(ViewModels.TerminosYCondicionesViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Runs on both checking and unchecking; the new value in e is ignored and the command receives
    /// null.
    /// </summary>
    private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Ejecuta el comando para actualizar el estado de aceptación
        _viewModel.AceptarTerminosCommand.Execute(null);
    }
}
