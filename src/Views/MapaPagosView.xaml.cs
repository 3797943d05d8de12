using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class MapaPagosView : ContentPage
{
    private readonly MapaPagosViewModel _vm;

    public MapaPagosView(MapaPagosViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The command puts one pin per payment on this page's map and centres it on the first.
        _vm.MostrarUbicacionesCommand.Execute(miMapa);
    }
}
