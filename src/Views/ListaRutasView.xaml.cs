/*
 * Binds this page to the ListaRutasViewModel it is built with, and starts that view model's
 * ComandoInicialCommand every time the page appears.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaRutasView : ContentPage
{
    private readonly ListaRutasViewModel _vm;

    public ListaRutasView(ListaRutasViewModel vm)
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
