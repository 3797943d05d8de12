/*
 * Loads the signed-in user's referral data to show a reward text and to remember whether the terms
 * were accepted, then routes the user to the terms page or the dashboard. ComandoInicial reads the
 * stored user id and code from Preferences, asks UsuarioService, and on success sets TextoPremio
 * and the acceptance flag. IrAlPrograma and VerTerminos read that flag, so until ComandoInicial
 * succeeds they treat the terms as not accepted. Any failure is swallowed and the generic reward
 * text stays.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels
{
    public partial class ProgramaReferidosInicioViewModel : BaseViewModel
    {
        private readonly UsuarioService _usuarioService;
        /// <summary>
        /// Stays false until a successful load, which sends the user through mandatory terms.
        /// </summary>
        private bool _terminosAceptados;

        [ObservableProperty]
        private string textoPremio = AppResources.ReferidosPremioGenerico;

        public ProgramaReferidosInicioViewModel(UsuarioService usuarioService)
        {
            _usuarioService = usuarioService;
        }

        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                var idUsuario = Preferences.Get("PreIdUsuario", "0");
                var codigoUsuario = Preferences.Get("PreCodUsuarioLogueado", "");
                var respuesta = await _usuarioService.ObtenerMisReferidos(idUsuario, codigoUsuario);

                var data = respuesta?.Data;
                // A null response, failed call or missing data leaves both the text and the flag
                // unchanged.
                if (respuesta?.Success == true && data != null)
                {
                    TextoPremio = ArmarTextoPremio(data.ModoPremio, data.PremioFijoCOP, data.PremioPorcentaje);
                    _terminosAceptados = data.TerminosAceptados;
                }
            }
            catch
            {
            }
        }

        private static string ArmarTextoPremio(string modoPremio, double premioFijoCOP, double premioPorcentaje)
        {
            // Percentage mode wins only with a positive value; "0.##" shows 5.5 as "5.5" and 5.0
            // as "5". A zero percentage falls through to the fixed amount.
            if (modoPremio == "porcentaje" && premioPorcentaje > 0)
                return string.Format(AppResources.ReferidosPremioPorcentaje, premioPorcentaje.ToString("0.##"));

            if (premioFijoCOP > 0)
                return string.Format(AppResources.ReferidosPremioFijo, ReferidosMonedaHelper.Formatear(premioFijoCOP, false));

            // Reached when neither a positive percentage nor a positive fixed amount applies.
            return AppResources.ReferidosPremioGenerico;
        }

        [RelayCommand]
        private async Task IrAlPrograma()
        {
            if (!_terminosAceptados)
            {
                // obligatorio=true makes the terms page require the checkbox before the user can
                // continue.
                await Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosTerminosView)}?origen=Inicio&obligatorio=true");
                return;
            }

            await Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosDashboardView)}");
        }

        /// <summary>
        /// obligatorio and aceptado are always sent as opposites of each other, both taken from the
        /// flag.
        /// </summary>
        [RelayCommand]
        private async Task VerTerminos()
            => await Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosTerminosView)}?origen=Inicio&obligatorio={(!_terminosAceptados ? "true" : "false")}&aceptado={(_terminosAceptados ? "true" : "false")}");
    }
}
