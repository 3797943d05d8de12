using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Graphics;
using JALRONO.Controls;
using JALRONO.Models.Responses;
using Syncfusion.Maui.Popup;

namespace JALRONO.Services
{
    public static class DialogService
    {
        private static LoadingPopupSF? _popup;

        // Muestra un loading popup bloqueando la interacción
        public static void ShowLoading(string mensaje = "Cargando...", bool sinAnimacion = false)
        {
            // Si ya existe un popup abierto, no hacer nada (evita múltiples popups)
            if (_popup != null)
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_popup != null)
                    return;

                _popup = new LoadingPopupSF("Cargando...", sinAnimacion)
                {
                    Mensaje = mensaje
                };
                _popup.Show(isAnimate: false);
            });
        }

        // Cierra el popup
        public static void HideLoading()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Checked on the main thread, after a ShowLoading queued before this call has run.
                if (_popup is null) return;

                try
                {
                    _popup.IsOpen = false;
                }
                catch (Exception)
                {
                    // Popup ya cerrado, ignorar
                }
                finally
                {
                    _popup = null;
                }
            });
        }
    }
}
