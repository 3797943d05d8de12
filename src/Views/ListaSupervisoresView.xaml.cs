/*
 * Sets the ListaSupervisoresViewModel it receives as the page's binding context and keeps it so
 * OnAppearing can reach it.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaSupervisoresView : ContentPage
{
    readonly ListaSupervisoresViewModel _viewModel;

    public ListaSupervisoresView(ListaSupervisoresViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // There is no guard here, so the command runs on each appearance, not only the first.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
