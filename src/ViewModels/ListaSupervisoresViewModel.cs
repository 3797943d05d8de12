/*
 * Shows the supervisors that belong to the logged-in user and runs the actions on them.
 * ComandoInicial fills ListaSupervisores through ObtenerSupervisores, which looks them up by the
 * user code saved in Preferences. The other commands open SupervisorView, delete a supervisor
 * after a confirmation and a route check, or clear a supervisor's device link. Errors in most
 * commands are passed to ManejoErrores.MostrarMensajeErrorAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using JALRONO.Models;
using JALRONO.Helpers;
using JALRONO.Models.Responses;
using JALRONO.Services;
using JALRONO.Resources.Languages;
using JALRONO.Helpers.Enums.RX.Helpers;

namespace JALRONO.ViewModels
{
    public partial class ListaSupervisoresViewModel : BaseViewModel
    {
        SupervisorService _supervisorService;
        RutaService _rutaService;

        /// <summary>
        /// The same instance lives for the whole view model, so later loads and deletions change it
        /// in place rather than replacing it.
        /// </summary>
        public ObservableCollection<SupervisorModel> ListaSupervisores { get; }
        = new ObservableCollection<SupervisorModel>();

        public ListaSupervisoresViewModel(SupervisorService supervisorService, RutaService rutaService)
        {
            _supervisorService = supervisorService;
            _rutaService = rutaService;

            Title = AppResources.MisSupervisores ?? "";
        }

        /// <summary>
        /// The toolkit generates ComandoInicialCommand from this method, so the page binds to that
        /// name.
        /// </summary>
        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                await ObtenerSupervisores();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }


        [RelayCommand]
        async Task IrASupervisorView(SupervisorModel _supervisor)
        {
            if (_supervisor != null)
            {
                Dictionary<string, object> _dataSupervisor = new Dictionary<string, object>
                {
                    { "miSupervisor", _supervisor }
                };
                // The supervisor is sent under the key "miSupervisor", so the target page must
                // read it by that exact key.
                await Shell.Current.GoToAsync("SupervisorView", true, _dataSupervisor);
            }
            else
            {
                // With no supervisor, SupervisorView opens without any navigation parameters.
                await Shell.Current.GoToAsync("SupervisorView", animate: true);
            }
        }

        [RelayCommand]
        async Task EliminarSupervisor(SupervisorModel miSupervisor)
        {
            try
            {
                if (await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", $"¿Realmente deseas eliminar el supervisor {miSupervisor.NombreSupervisor} ?", AppResources.Si ?? "", AppResources.No ?? ""))
                {
                    DialogService.ShowLoading(AppResources.Un_momento_por_favor__ ?? "");
                    // A supervisor who still watches a route is not deleted until that route is
                    // given to another supervisor or to the boss.
                    var response = await _rutaService.ObtenerRutasPorIdSupervisor(miSupervisor.IdSupervisor);
                    // A successful route lookup counts as the supervisor still having routes. Any
                    // other outcome goes on to the deletion.
                    if (response.Success)
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "Para eliminar este supervisor, primero debes ir al módulo \"Mis rutas\" y asociar sus rutas a otro supervisor o al jefe.", RxAlertType.Success);
                    }
                    else
                    {
                        var result = await _supervisorService.EliminarSupervisor(miSupervisor);

                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", result.Message, RxAlertType.Success);

                        // The supervisor is removed from the local list after the message is
                        // shown, so the page updates without a reload.
                        ListaSupervisores.Remove(miSupervisor);
                    }
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // This runs on every path, even when the user answers No and no loading dialog was
                // shown.
                DialogService.HideLoading();
            }
        }

        [RelayCommand]
        async Task CerrarSesion(SupervisorModel miSupervisor)
        {
            try
            {
                // This clears the supervisor's stored device, so they can sign in on another
                // device, as the alert below says.
                await _supervisorService.BorrarDeviceSupervisor(miSupervisor);

                await RxAlertHelper.ShowAlertAsync(AppResources.Cambio_de_dispositivo ?? "", AppResources.Ahora_el_supervisor_puede_acceder_en_un_dispositivo_distinto_al_actual ?? "", RxAlertType.Success);
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        async Task ObtenerSupervisores()
        {
            // While a load is running, a second call returns before clearing the list. This keeps
            // it from emptying the list halfway through a fill.
            if (IsBusy)
                return;

            // Limpia la lista antes de añadir nuevos items
            if (ListaSupervisores.Any())
                ListaSupervisores.Clear();

            try
            {
                IsBusy = true;


                // If no user code is stored, an empty string is sent as the code.
                BaseResponse<List<SupervisorModel>> _respuesta = await _supervisorService.ObtenerSupervisoresPorCodigoJefe(Preferences.Get("PreCodUsuarioLogueado", ""));

                // A failed response and a null data list are both treated as having no
                // supervisors, and the hint about creating one is shown.
                if (_respuesta.Success && _respuesta.Data != null)
                {
                    foreach (var supervisor in _respuesta.Data)
                    {
                        ListaSupervisores.Add(supervisor);
                    }
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", AppResources.Aún_no_tienes_supervisores_creados__lo_puedes_hacer_mediante_el_botón_ubicado_en_la_parte_inferior_de_esta_pantalla ?? "", RxAlertType.Success);
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                // Resetting IsBusy here, even after an error, lets the next call to
                // ObtenerSupervisores load again.
                IsBusy = false;
            }
        }

    }
}
