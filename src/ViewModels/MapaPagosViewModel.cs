/*
 * Receives a collection of payment records through the navigation query parameter "misPagos" and,
 * when its command runs with a map control, draws one pin per payment, then centers the map on the
 * first record. A second command turns a label string into a MapType and stores it in the
 * observable TipoMapa property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Map = Microsoft.Maui.Controls.Maps.Map;
using System.Collections.ObjectModel;
using JALRONO.Models;
using JALRONO.Helpers;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(MisPagos), "misPagos")]


public partial class MapaPagosViewModel : BaseViewModel
{
    #region Atributos
    [ObservableProperty]
    ObservableCollection<RptPagoModel> misPagos;

    [ObservableProperty]
    MapType tipoMapa;
    #endregion
    public MapaPagosViewModel()
    {

    }

    #region Comandos

    #endregion

    #region Acciones
    #endregion

    [RelayCommand]
    public async Task MostrarUbicacionesAsync(Map miMapa)
    {

        try
        {

            var nuevos = MisPagos;
            // Clearing first means running the command again replaces the pins rather than
            // duplicating them.
            miMapa.Pins.Clear();

            foreach (var item in nuevos)
            {
                var pin = new Pin
                {
                    Label = item.NombresCliente + " / " + item.FechaCreacionEdited,
                    Location = new Location(item.Latitud, item.Longitud),
                    Address = $"Valor del pago: {item.ValorPago}",
                    Type = PinType.Place
                };
                miMapa.Pins.Add(pin);
            }

            // The check keeps First() from throwing on an empty collection; when records exist,
            // the view is a 2 km radius around the first record's coordinates.
            if (nuevos.Any())
            {
                var primeraUbicacion = nuevos.First();

                var location = new Location(primeraUbicacion.Latitud, primeraUbicacion.Longitud);

                miMapa.MoveToRegion(MapSpan.FromCenterAndRadius(location, Distance.FromKilometers(2)));

            }
        }
        catch (Exception ex)
        {
            // Any exception lands here and is shown through ManejoErrores, including the one
            // raised when MisPagos was never set and the loop runs over null.
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }

    }

    [RelayCommand]
    async Task TipoDeMapa(string mapType)
    {


        // Only these three exact strings change TipoMapa, with the accent in "Satélite" and none
        // in "Hibrido"; any other value leaves it unchanged.
        switch (mapType)
        {
            case "Calle":
                TipoMapa = MapType.Street;
                break;
            case "Satélite":
                TipoMapa = MapType.Satellite;
                break;
            case "Hibrido":
                TipoMapa = MapType.Hybrid;
                break;
            default:
                break;
        }


    }

}
