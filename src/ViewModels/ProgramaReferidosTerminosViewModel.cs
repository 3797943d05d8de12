/*
 * Backs the referral terms page: Shell query values set where the user came from and whether
 * acceptance is mandatory or already given. In mandatory mode the user ticks the checkbox and
 * Aceptar sends the acceptance with a fixed version to UsuarioService, then opens the dashboard.
 * Cerrar returns to the origin page. ApplyQueryAttributes has to run before these commands, since
 * they depend on the mode and origin it sets.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels
{
    public partial class ProgramaReferidosTerminosViewModel : BaseViewModel, IQueryAttributable
    {
        private readonly UsuarioService _usuarioService;

        [ObservableProperty]
        private bool acepto;

        [ObservableProperty]
        private bool guardando;

        [ObservableProperty]
        private bool mostrarErrorAcepto;

        [ObservableProperty]
        private bool modoObligatorio;

        [ObservableProperty]
        private bool yaAceptado;

        /// <summary>
        /// Hidden only when both flags are false, that is, when the terms are just being read.
        /// </summary>
        public bool MostrarSeccionAceptacion => ModoObligatorio || YaAceptado;

        /// <summary>
        /// Any origin other than "Inicio", including this default, closes to the dashboard.
        /// </summary>
        private string _origen = "Dashboard";

        private const string VersionActual = "0.1";

        public ProgramaReferidosTerminosViewModel(UsuarioService usuarioService)
        {
            _usuarioService = usuarioService;
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.TryGetValue("origen", out var origen) && origen is string origenStr && !string.IsNullOrWhiteSpace(origenStr))
                _origen = origenStr;

            // Values are compared as strings, so a missing or non-string value gives false, and
            // each navigation resets both flags.
            ModoObligatorio = query.TryGetValue("obligatorio", out var obl) && obl as string == "true";
            YaAceptado = query.TryGetValue("aceptado", out var ya) && ya as string == "true";

            // Already-accepted, read-only mode shows the box ticked, and ToggleAcepto then cannot
            // change it.
            if (YaAceptado && !ModoObligatorio)
                Acepto = true;
        }

        [RelayCommand]
        private async Task Cerrar()
        {
            var ruta = _origen == "Inicio"
                ? $"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}"
                : $"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosDashboardView)}";

            try
            {
                await Shell.Current.GoToAsync(ruta);
            }
            catch
            {
                // If navigating to the chosen route throws, the user falls back to the referral
                // start page.
                await Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}");
            }
        }

        [RelayCommand]
        private void ToggleAcepto()
        {
            // Outside mandatory mode the checkbox does not respond.
            if (!ModoObligatorio)
                return;

            Acepto = !Acepto;
            if (Acepto)
                MostrarErrorAcepto = false;
        }

        [RelayCommand]
        private async Task Aceptar()
        {
            // Ignores repeated taps while a save is in progress.
            if (Guardando)
                return;

            if (!Acepto)
            {
                MostrarErrorAcepto = true;
                return;
            }

            try
            {
                Guardando = true;

                var idUsuario = Preferences.Get("PreIdUsuario", "0");
                var codigoUsuario = Preferences.Get("PreCodUsuarioLogueado", "");

                var respuesta = await _usuarioService.AceptarTerminosReferidos(new AceptarTerminosReferidosModel
                {
                    IdUsuario = idUsuario,
                    CodigoUsuario = codigoUsuario,
                    Version = VersionActual
                });

                // A null response counts as a failure, so the user stays on the page and can
                // retry.
                if (respuesta?.Success != true)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Información, "No se pudo guardar tu aceptación. Intenta de nuevo.", RxAlertType.Error);
                    return;
                }

                await Shell.Current.GoToAsync($"//{nameof(JALRONO.Views.ProgramaReferidosInicioView)}/{nameof(JALRONO.Views.ProgramaReferidosDashboardView)}");
            }
            catch (System.Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // Runs after the early return and after exceptions too, so the page never stays
                // stuck in the saving state.
                Guardando = false;
            }
        }

        // CommunityToolkit.Mvvm genera el método parcial OnModoObligatorioChanged(bool value) y OnYaAceptadoChanged(bool value)
        // automáticamente. Solo agregamos la notificación de MostrarSeccionAceptacion dentro de ellos.

        partial void OnModoObligatorioChanged(bool value)
            => OnPropertyChanged(nameof(MostrarSeccionAceptacion));

        partial void OnYaAceptadoChanged(bool value)
            => OnPropertyChanged(nameof(MostrarSeccionAceptacion));
    }
}
