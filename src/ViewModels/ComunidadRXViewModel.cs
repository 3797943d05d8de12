/*
 * Builds a fixed list of two community links and opens the chosen one through the platform
 * launcher. Links marked as needing a licence are refused with an alert when the stored licence
 * type is "gratis".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using System.Collections.ObjectModel;

namespace JALRONO.ViewModels;

public partial class ComunidadRXViewModel : BaseViewModel
{
    /// <summary>
    /// Filled once by the constructor and not changed afterwards by this class.
    /// </summary>
    public ObservableCollection<EnlaceComunidadModel> Enlaces { get; } = new();

    public ComunidadRXViewModel()
    {
        Title = AppResources.ComunidadRX ?? "";
        CargarEnlaces();
    }

    private void CargarEnlaces()
    {
        Enlaces.Add(new EnlaceComunidadModel
        {
            Titulo = AppResources.SitioWebOficial ?? "",
            Descripcion = AppResources.MensajeSitioWeb ?? "",
            Icono = "logo.png",
            Url = "https://sitio-oficial.example",
            TextoBoton = AppResources.VisitarSitio ?? "",
            RequiereLicencia = false
        });
        
        Enlaces.Add(new EnlaceComunidadModel
        {
            Titulo = AppResources.CanalDeNovedades ?? "",
            Descripcion = AppResources.MensajeCanal ?? "",
            Icono = "iconwhatsapp.png", 
            Url = "https://whatsapp.com/channel/CHANNEL_ID",
            TextoBoton = AppResources.IrAlCanal ?? "",
            RequiereLicencia = true
        });
    }
    
    [RelayCommand]
    private async Task AbrirEnlace(EnlaceComunidadModel enlace)
    {
        // A null parameter from the binding does nothing.
        if (enlace == null) return;

        // The empty default means a device with no stored licence type is not treated as "gratis",
        // so it can open every link.
        var licencia = Preferences.Get("PreTipoLicencia", "");

        if (enlace.RequiereLicencia && licencia == "gratis")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.AccesoExclusivo,
                AppResources.MensajeCanalSoloPago,
                RxAlertType.Success
            );
            return;
        }

        // Hands the URL to the operating system, which opens it in the browser or the matching
        // app.
        await Launcher.Default.OpenAsync(enlace.Url);
    }

}
