/*
 * Holds observable state shared by view models: busy flag, title, button text and ad visibility,
 * each with generated change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace JALRONO.ViewModels
{
    public partial class BaseViewModel : ObservableObject
    {
        [ObservableProperty]
        bool mostrarPublicidad;

        [ObservableProperty]
        bool isBusy;

        [ObservableProperty]
        string title;

        [ObservableProperty]
        string textoBoton;

        /// <summary>
        /// Ads appear only on Android when the license type is "gratis"; another platform or a
        /// missing key hides them.
        /// </summary>
        protected void ActualizarPublicidad()
        {
            MostrarPublicidad = DeviceInfo.Platform == DevicePlatform.Android &&
                Preferences.Get("PreTipoLicencia", string.Empty) == "gratis";
        }
    }
}
