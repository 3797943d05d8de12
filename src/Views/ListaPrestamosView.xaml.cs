using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaPrestamosView : ContentPage
{
    readonly ListaPrestamosViewModel _viewModel;

    public ListaPrestamosView(ListaPrestamosViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance; the view model reloads only when PreRefrescarListaPrestamos is set.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
