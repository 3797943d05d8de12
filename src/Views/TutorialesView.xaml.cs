/*
 * Shows tutorials from a shared view model that serves as the binding context, reloads them every
 * time the page appears, and keeps thumbnail grids at 16:9.
 */
using JALRONO.ViewModels;


namespace JALRONO.Views;


public partial class TutorialesView : ContentPage
{
    private readonly TutorialesViewModel _viewModel;
    public TutorialesView(TutorialesViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _viewModel.CargarTutorialesCommand.ExecuteAsync(null);
    }

    private void Miniatura_SizeChanged(object sender, EventArgs e)
    {
        // Mantener 16:9 sin convertidor ni Grid binding (seguro en iOS).
        if (sender is Grid g && g.Width > 0)
        {
            var h = g.Width * 9.0 / 16.0;
            // Width 320 gives height 180; the 0.5 tolerance stops the height being set again once
            // it already matches.
            if (Math.Abs(g.HeightRequest - h) > 0.5) g.HeightRequest = h;
        }
    }
}
