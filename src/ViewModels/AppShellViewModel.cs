/*
 * Sets the shell's title and which navigation entries are visible, based on the role saved in
 * preferences, and provides the logout command. Logout first asks the user to confirm. It then
 * snapshots the preferences that should outlive the session, clears all preferences and writes the
 * snapshot back. Next it updates secure storage for the saved password, and finally replaces the
 * first window's page with a new login navigation stack. The reads must happen before the clear,
 * or the restored values would be the defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using JALRONO.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class AppShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Lets the shell show the dashboard entry; it is true only for the "Jefe" role.
        /// </summary>
        [ObservableProperty]
        bool isVisibleDashboard;

        /// <summary>
        /// Shows the route list entry; it is true for every role except "Jefe".
        /// </summary>
        [ObservableProperty]
        bool isVisibleListaRutas;

        public AppShellViewModel()
        {
            // An empty string means no role was saved, which falls through to the last branch.
            string preRolLogueado = Preferences.Get("PreRolLogueado", "");
            if (preRolLogueado == "Jefe")
            {
                Title = AppResources.MIS_RUTAS ?? "";
                IsVisibleDashboard = true;
                IsVisibleListaRutas = false;
            }
            else if (preRolLogueado == "Cobrador")
            {
                Title = AppResources.MI_RUTA ?? "";
                IsVisibleDashboard = false;
                IsVisibleListaRutas = true;
            }
            else
            {
                // An empty or unknown role keeps the plural title but gets the same entry
                // visibility as "Cobrador".
                Title = AppResources.MIS_RUTAS ?? "";
                IsVisibleDashboard = false;
                IsVisibleListaRutas = true;
            }
        }

        [RelayCommand]
        async Task Logout()
        {
            try
            {
                // True only when the accept button is pressed; on cancel the command returns with
                // nothing changed.
                bool respuesta = await Shell.Current.DisplayAlertAsync(AppResources.Cierre_de_sesión ?? "", AppResources.Seguro_deseas_cerrar_la_sesión_ ?? "", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");

                if (!respuesta)
                    return;

                // Each setting that should survive logout is captured here, because after
                // Preferences.Clear these reads would only return the defaults given.
                bool ocultarTotalClientes = Preferences.Get("PreOcultarTotalClientes", false);
                bool terminosAceptados = Preferences.Get("TerminosAceptados", false);
                bool recordarCredenciales = Preferences.Get("PreRecordarCredenciales", false);
                string preCredencialUsuario = Preferences.Get("PreCredencialUsuario", "");
                string preCredencialRol = Preferences.Get("PreCredencialRol", "");
                string preCredencialClave = Preferences.Get("PreCredencialClave", "");
                bool filtroTodos = Preferences.Get("PreFiltroTodosClientes", true);
                bool filtroPaganHoy = Preferences.Get("PreFiltroPaganHoyClientes", false);
                bool filtroOcultarPagadosHoy = Preferences.Get("PreFiltroOcultarPagadosHoyClientes", false);
                bool filtroOcultarSinSaldo = Preferences.Get("PreFiltroSinSaldoClientes", false);
                bool omitirSabadosCreditoDiario = Preferences.Get("PreOmitirSabadosCreditoDiario", false);
                bool omitirDomingosCreditoDiario = Preferences.Get("PreOmitirDomingosCreditoDiario", false);
                bool omitirFestivosCreditoDiario = Preferences.Get("PreOmitirFestivosCreditoDiario", false);
                string modalidadInteresCreditoNuevo = Preferences.Get("PreModalidadInteresCreditoNuevo", "total");

                // When credentials are remembered, the password held in preferences is copied into
                // secure storage; if that write throws, the secure entry is removed instead.
                if (recordarCredenciales && !string.IsNullOrEmpty(preCredencialClave))
                {
                    try { await SecureStorage.Default.SetAsync("PreCredencialClave", preCredencialClave); }
                    catch { SecureStorage.Default.Remove("PreCredencialClave"); }
                }

                // Clears every key, including the logged-in role and anything not written back
                // below, so the next session starts from defaults.
                Preferences.Clear();
                Preferences.Set("PreOcultarTotalClientes", ocultarTotalClientes);
                Preferences.Set("TerminosAceptados", terminosAceptados);
                Preferences.Set("PreRecordarCredenciales", recordarCredenciales);
                Preferences.Set("PreCredencialUsuario", preCredencialUsuario);
                Preferences.Set("PreCredencialRol", preCredencialRol);
                // PreCredencialClave is not written back to Preferences, so it remains only in
                // secure storage and only when remembering is on.
                if (!recordarCredenciales)
                    SecureStorage.Default.Remove("PreCredencialClave");
                // This entry is removed on every logout, whatever the remember setting.
                SecureStorage.Default.Remove("PrePasswordJefeLogueado");
                Preferences.Set("PreFiltroTodosClientes", filtroTodos);
                Preferences.Set("PreFiltroPaganHoyClientes", filtroPaganHoy);
                Preferences.Set("PreFiltroOcultarPagadosHoyClientes", filtroOcultarPagadosHoy);
                Preferences.Set("PreFiltroSinSaldoClientes", filtroOcultarSinSaldo);
                Preferences.Set("PreOmitirSabadosCreditoDiario", omitirSabadosCreditoDiario);
                Preferences.Set("PreOmitirDomingosCreditoDiario", omitirDomingosCreditoDiario);
                Preferences.Set("PreOmitirFestivosCreditoDiario", omitirFestivosCreditoDiario);
                Preferences.Set("PreModalidadInteresCreditoNuevo", modalidadInteresCreditoNuevo);


                // Replacing the root page of the first window drops the shell and its whole
                // navigation stack.
                Application.Current.Windows[0].Page = new NavigationPage(new LoginView(new LoginViewModel()));
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, storage or page swap is shown using its message.
                await RxAlertHelper.ShowAlertAsync("Error", ex.Message, RxAlertType.Success);
            }
        }
    }
}
