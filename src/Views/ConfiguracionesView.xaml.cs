/*
 * Binds the page to the view model it receives and, on every appearance, runs
 * ComandoInicialCommand, so the model's start-up work repeats whenever the user returns to the
 * page.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ConfiguracionesView : ContentPage
{
    readonly ConfiguracionesViewModel _viewModel;

    public ConfiguracionesView(ConfiguracionesViewModel vm)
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
