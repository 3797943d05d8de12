/*
 * Lets the user view and change the late-payment interest percentage. The initial command fills
 * the bound text from a stored preference. The update command checks the text, converts it to a
 * decimal and sends it with the logged-in user's code through the configuration service. Only when
 * the service reports success is the preference overwritten, so the next load shows the saved
 * rate. A service failure shows its message as a warning, and thrown exceptions go to
 * ManejoErrores.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class PorcentajeInteresMoraViewModel : BaseViewModel
    {
        /// <summary>
        /// The generated public InteresPorAtraso property is what both commands read and write.
        /// </summary>
        [ObservableProperty]
        private string interesPorAtraso;

        private ConfiguracionGeneralService _configGeneralService;

        public PorcentajeInteresMoraViewModel(ConfiguracionGeneralService configuracionGeneralService)
        {
            _configGeneralService = configuracionGeneralService;
            Title = AppResources.Intereses_de_mora_ ?? "";
        }

        [RelayCommand]
        private async Task ComandoInicial()
        {
            // Yields an empty string when no rate was stored yet, which the update command then
            // rejects.
            InteresPorAtraso = Preferences.Get("PrePorcentajeInteresPorAtraso", "");
        }


        [RelayCommand]
        private async Task ActualizarOpcionesGenerales()
        {
            try
            {
                // Only null or empty text is stopped here; whitespace or non-numeric text reaches
                // Convert.ToDecimal, which throws and ends in the catch below.
                if (string.IsNullOrEmpty(InteresPorAtraso))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Debes_ingresar_el_porcentaje_de_interés_de_mora ?? "", RxAlertType.Success);
                    return;
                }

                // Convert.ToDecimal parses with the current culture, so "2,5" may read differently
                // depending on device language.
                ConfiguracionGeneralModel configuracionGeneral = new ConfiguracionGeneralModel
                {
                    InteresPorAtraso = Convert.ToDecimal(InteresPorAtraso),
                    CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", "")
                };


                // The preference is written only after the server saves the rate. It stores the
                // parsed decimal's text, which can differ from what was typed.
                var respuesta = await _configGeneralService.ActualizarConfiguracionGeneral(configuracionGeneral);

                if (!respuesta.Success)
                {
                    // On failure the stored preference keeps its previous value.
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", respuesta.Message, RxAlertType.Warning);
                    return;
                }

                // actualizando la preferencia con las nuevas
                Preferences.Set("PrePorcentajeInteresPorAtraso", configuracionGeneral.InteresPorAtraso.ToString());


                await RxAlertHelper.ShowAlertAsync(
                   AppResources.Confirmación ?? "",
                   respuesta.Message,
                   RxAlertType.Success
                );
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }


        [RelayCommand]
        private async Task MostrarInformacion(string mensaje)
        {
            // Displays whatever text the view passes as the command parameter.
            await RxAlertHelper.ShowAlertAsync(
            AppResources.Información ?? "",
            mensaje,
            RxAlertType.Success
            );
        }
    }
}
