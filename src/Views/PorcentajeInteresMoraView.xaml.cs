/*
 * Page backed by the PorcentajeInteresMoraViewModel it is given: that view model is the binding
 * context, and each appearance executes its ComandoInicialCommand with a null parameter.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class PorcentajeInteresMoraView : ContentPage
{
    private readonly PorcentajeInteresMoraViewModel _vm;

    public PorcentajeInteresMoraView(PorcentajeInteresMoraViewModel vm)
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
