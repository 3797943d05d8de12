/*
 * Places a single pin on the map at the client's coordinates and centres the view within a 0.5 km
 * radius of it. Each time the page appears, it first awaits the view model's initial command when
 * that command can run, so the client is loaded before the pin is drawn.
 */
using JALRONO.ViewModels;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using System;

namespace JALRONO.Views;

public partial class MapaView : ContentPage
{
    private readonly MapaViewModel _viewModel;
    /// <summary>
    /// Set only once a pin is placed, so later appearances keep the map as it is. It stays false
    /// while the client or its coordinates are missing, so the next appearance tries again.
    /// </summary>
    private bool _ubicacionCargada = false;

    public MapaView(MapaViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_viewModel.ComandoInicialCommand.CanExecute(null))
        {
            await _viewModel.ComandoInicialCommand.ExecuteAsync(null);
        }

        MostrarUbicacionCliente();
    }

    private void MostrarUbicacionCliente()
    {
        if (_ubicacionCargada) return;
        if (_viewModel.Cliente == null) return;
        // A latitude or longitude of exactly zero counts as no location, so nothing is drawn.
        if (_viewModel.Cliente.Latitud == 0 || _viewModel.Cliente.Longitud == 0) return;

        var lat = _viewModel.Cliente.Latitud;
        var lng = _viewModel.Cliente.Longitud;

        miMapa.Pins.Clear();
        miMapa.Pins.Add(new Pin
        {
            Location = new Location(lat, lng),
            Label = _viewModel.Cliente.NombreCompletoCliente,
            Address = _viewModel.Cliente.DireccionCliente,
            Type = PinType.Place
        });

        miMapa.MoveToRegion(
            Microsoft.Maui.Maps.MapSpan.FromCenterAndRadius(
                new Location(lat, lng),
                Distance.FromKilometers(0.5)));

        _ubicacionCargada = true;
    }
}
