/*
 * Code-behind for a customer list page that binds to the view model it receives and runs its
 * initial command each time the page appears. It then waits for the list to hold the saved scroll
 * index, scrolls that row to the center and clears the index. Filter text changes run the filter
 * command, and tapping an item unfocuses the filter entry.
 */
using JALRONO.Controls;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.ViewModels;
using Syncfusion.Maui.ListView;

namespace JALRONO.Views;

public partial class ListaClientesView : ContentPage
{
    ListaClientesViewModel _viewModel;
    public ListaClientesView(ListaClientesViewModel vm)
    {
        InitializeComponent();

        _viewModel = vm;

        _viewModel.ScrollToRequested += OnScrollToRequested;

        BindingContext = vm;
    }

    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();

            _viewModel.ComandoInicialCommand.Execute(null);

            if(_viewModel?.IndiceScroll < 0)
            {
                return;
            }

            // The collection may still be loading, so the index is checked up to ten times, 50 ms
            // apart, which bounds the wait to about half a second; if it never fits, no scroll
            // happens.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Espera a que la colección esté cargada
                for (int i = 0; i < 10; i++)
                {
                    if (_viewModel.ListaClientes != null &&
                        _viewModel.IndiceScroll >= 0 &&
                        _viewModel.IndiceScroll < _viewModel.ListaClientes.Count)
                    {
                        ScrollToIndiceGuardado();
                        _viewModel.LimpiarIndiceScroll();
                        break;
                    }

                    await Task.Delay(50);
                }
            });
        }
        catch (Exception e)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(e);
        }
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }
    private void filtro_TextChanged(object sender, TextChangedEventArgs e)
    {
        var texto = e.NewTextValue?.Trim() ?? string.Empty;

        // Single-character input is ignored: "a" does nothing, while "ab" or an empty or
        // whitespace-only entry runs the filter.
        if (string.IsNullOrWhiteSpace(texto) || texto.Length >= 2) 
        {
            _viewModel.FiltrarCommand.Execute(null);
        }
    }

    private void OnScrollToRequested(object sender, int index)
    {
        _viewModel.ListaClientes.IndexOf(_viewModel.ClienteSeleccionado);
    }

    private void SetBannerId()
    {

    }

    ///Poner la lista en el indice guardado
    private void ScrollToIndiceGuardado()
    {
        if (_viewModel == null || _viewModel.IndiceScroll < 0)
            return;

        // The third argument animates the scroll to the centered row.
        ListaClientes.ItemsLayout.ScrollToRowIndex(
            _viewModel.IndiceScroll,
            ScrollToPosition.Center,
            true
        );
    }

    private void ListaClientes_ItemTapped(object sender, Syncfusion.Maui.ListView.ItemTappedEventArgs e)
    {
        filtro?.Unfocus();
    }
}
