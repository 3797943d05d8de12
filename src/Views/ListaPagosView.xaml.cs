using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ListaPagosView : ContentPage
{
    readonly ListaPagosViewModel _viewModel;

    public ListaPagosView(ListaPagosViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the list reloads after a payment is edited.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
}
