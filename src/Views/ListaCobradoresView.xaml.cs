/*
 * Binds the page to the view model it receives and, each time the page appears, executes
 * ComandoInicialCommand so its start-up work runs again.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaCobradoresView : ContentPage
{
    readonly ListaCobradoresViewModel _viewModel;

    public ListaCobradoresView(ListaCobradoresViewModel vm)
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
