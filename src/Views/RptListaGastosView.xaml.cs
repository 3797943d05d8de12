/*
 * Binds the page to its injected view model, runs a window extension once a platform handler is
 * attached, and starts the view model's initial command every time the page appears.
 */
using JALRONO.Helpers.Window;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptListaGastosView : ContentPage
{
    private readonly RptListaGastosViewModel _viewModel;

    public RptListaGastosView(RptListaGastosViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        this.ConfigurarBarraPersonalizada();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The returned task is discarded, so the page shows without waiting for the command to
        // finish.
        _ = _viewModel.ComandoInicialCommand.ExecuteAsync(null);
    }
}
