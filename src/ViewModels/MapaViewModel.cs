/*
 * Holds a ClienteModel received through the navigation query parameter "miCliente" and a MapType
 * that the TipoDeMapa command sets from a label string. ComandoInicial does nothing when run.
 */
using JALRONO.Helpers;
using JALRONO.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Maps;

namespace JALRONO.ViewModels;


[QueryProperty(nameof(Cliente), "miCliente")]


public partial class MapaViewModel : BaseViewModel
{
    #region Atributos

    [ObservableProperty]
    ClienteModel cliente;

    [ObservableProperty]
    MapType tipoMapa;
    #endregion
    public MapaViewModel()
    {

    }

    #region Comandos

    [RelayCommand]
    async Task ComandoInicial()
    {
    }

    [RelayCommand]
    async Task TipoDeMapa(string mapType)
    {


        // Matching is exact and case-sensitive, so an unrecognized label keeps the previous
        // TipoMapa, which starts at the enum's default value.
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

    #endregion

    #region Acciones



    #endregion


}
