/*
 * Backs a screen that lists CobradorModel entries for the user code stored in Preferences.
 * ComandoInicial loads them through ObtenerCobradores into the bound collection. The other
 * commands navigate to CobradorView, delete an entry after a route check, or clear the device
 * linked to an entry. The commands wrapped in try blocks report exceptions through ManejoErrores
 * instead of letting them escape. IsBusy, inherited from the base class, keeps loads from
 * overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;

namespace JALRONO.ViewModels
{

    public partial class ListaCobradoresViewModel : BaseViewModel
    {

        CobradorService _cobradorService;
        RutaService _rutaService;

        /// <summary>
        /// The same instance is cleared and refilled rather than replaced, so the view stays bound
        /// to it.
        /// </summary>
        public ObservableCollection<CobradorModel> ListaCobradores { get; } = new();


        public ListaCobradoresViewModel(CobradorService cobradorService,
                                  RutaService rutaService)
        {
            _cobradorService = cobradorService; _rutaService = rutaService;
            // The null check keeps Title non-null if the resource lookup returns null.
            Title = AppResources.MisCobradores ?? "";
        }


        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                await ObtenerCobradores();
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        async Task IrACobradorView(CobradorModel _cobrador)
        {


            // A null argument still navigates to the same route, only without the miCobrador
            // parameter.
            if (_cobrador != null)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "miCobrador", _cobrador }
                };
                await Shell.Current.GoToAsync("CobradorView", true, parameters);
            }
            else
            {
                await Shell.Current.GoToAsync("CobradorView", true);
            }

        }

        [RelayCommand]
        async Task EliminarCobrador(CobradorModel miCobrador)
        {
            try
            {
                // Nothing below runs unless the user confirms. If the user cancels, the finally
                // block still calls HideLoading, although no loading dialog was shown.
                if (await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", $"Si lo eliminas ya no podrás ver los totales por fecha de los registros que realizó este cobrador\n\n¿Realmente deseas eliminar el cobrador {miCobrador.NombreCobrador} ?", AppResources.Si ?? "", AppResources.No ?? ""))
                {
                    DialogService.ShowLoading(AppResources.Un_momento_por_favor__ ?? "");
                    var response = await _rutaService.ObtenerRutasPorIdCobrador(miCobrador.IdCobrador);
                    // A successful route lookup blocks the deletion and only shows an alert.
                    // Deletion proceeds only when the lookup reports no success. For example,
                    // Success true leaves both the service data and the list unchanged.
                    if (response.Success)
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Para_eliminar_este_cobrador__primero_debes_ir_al_módulo__Mis_rutas__y_asociar_su_ruta_a_otro_cobrador_o_al_jefe_ ?? "", RxAlertType.Success);
                    }
                    else
                    {
                        var result = await _cobradorService.EliminarCobrador(miCobrador);

                        await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", result.Message, RxAlertType.Success);

                        // The entry is removed from the list once the delete call returns,
                        // whatever result.Success holds, and no reload is done.
                        ListaCobradores.Remove(miCobrador);
                    }

                }

            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                DialogService.HideLoading();
            }


        }

        [RelayCommand]
        async Task CerrarSesion(CobradorModel miCobrador)
        {

            try
            {


                // This runs with no confirmation step. The success alert is shown whenever this
                // call completes without throwing.
                await _cobradorService.BorrarDeviceCobrador(miCobrador);

                await RxAlertHelper.ShowAlertAsync(AppResources.Cambiar_de_dispositivo ?? "", AppResources.Ahora_el_cobrador_puede_acceder_en_un_dispositivo_distinto_al_actual ?? "", RxAlertType.Success);


            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }


        }

        async Task ObtenerCobradores()
        {
            // This check comes before the Clear, so a second call during a load cannot empty the
            // list while it is being filled.
            if (IsBusy)
                return;



            // Clearing happens before the request, so the list stays empty if the request throws.
            if (ListaCobradores.Any())
                ListaCobradores.Clear();

            try
            {

                IsBusy = true;



                // If no code is stored, the empty default is passed to the service unchanged.
                string _codigoPersonaQueConsulta = Preferences.Get("PreCodUsuarioLogueado", "");
                var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(_codigoPersonaQueConsulta);
                // Only null Data shows the no-entries alert. A non-null empty result leaves the
                // list empty with no message.
                if (result.Data != null)
                {

                    foreach (var _cobradores in result.Data)
                    {
                        ListaCobradores.Add(_cobradores);
                    }
                }
                else
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Información ?? "", AppResources.Aún_no_tienes_cobradores_creados__lo_puedes_hacer_mediante_el_botón_ubicado_en_la_parte_inferior_de_esta_pantalla ?? "", RxAlertType.Success);
                }

            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
