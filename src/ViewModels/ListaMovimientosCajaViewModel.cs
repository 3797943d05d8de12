/*
 * Lists the cash movements created by the logged-in user and lets a user delete one of them.
 * ComandoInicial sets the page title and then loads the movements from MovimientoCajaService into
 * the bound collection. The delete command first checks the role stored in Preferences, then asks
 * for confirmation, calls the service, shows its message and removes the item. Exceptions from
 * each command are passed to ManejoErrores.
 */
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;
using RxAlertType = JALRONO.Helpers.Enums.RX.Helpers.RxAlertType;

namespace JALRONO.ViewModels;

public partial class ListaMovimientosCajaViewModel : BaseViewModel
{
    #region Properties

    /// <summary>
    /// Bound collection that is filled by ObtenerMovimientosCaja and shrunk by
    /// EliminarMovimientoCaja.
    /// </summary>
    public ObservableCollection<MovimientoCajaModel> ListaMovimientosCaja { get; } = new();

    #endregion

    #region Services

    private MovimientoCajaService _movimientoCajaService;

    #endregion

    #region Constructor

    public ListaMovimientosCajaViewModel(MovimientoCajaService movimientoCajaService)
    {
        _movimientoCajaService = movimientoCajaService;
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task ComandoInicial()
    {
        try
        {
            // The title is set before loading, so the header shows even if the load fails.
            Title = AppResources.Historial_movimientos_de_caja ?? "";

            await ObtenerMovimientosCaja();
        }
        catch (Exception ex)
        {
            // Mostrar mensaje de error
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Elimina el movimiento de caja y quita el registro del objeto ListaMovimientosCaja.
    /// </summary>
    [RelayCommand]
    private async Task EliminarMovimientoCaja(MovimientoCajaModel miMovimientoCaja)
    {
        // The role comes from Preferences with an empty default, so a missing role passes the
        // check below.
        string _preRolLogueado = Preferences.Get("PreRolLogueado", string.Empty);

        // Only the exact value "Supervisor" is blocked; any other role goes on to confirmation.
        if (_preRolLogueado == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_ ?? "", AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
            return;
        }

        try
        {
            bool confirmado = await Shell.Current.DisplayAlertAsync("Eliminación de registro", $"Al eliminar este movimiento de caja no afecta la caja actual, solamente se quita este registro de esta lista.\n\n¿Seguro deseas eliminar este movimiento de caja?", AppResources.Aceptar ?? "", AppResources.Cancelar ?? "");

            if (confirmado == false)
            {
                return;
            }

            // The service reply's Message is shown to the user, and then the same model instance
            // is removed from the bound collection.
            var _respuestaEliminaMovCaja = await _movimientoCajaService.EliminarMovimientoCaja(miMovimientoCaja);

            await ShowMessageHelper.ShowMessage(_respuestaEliminaMovCaja.Message);

            ListaMovimientosCaja.Remove(miMovimientoCaja);
        }
        catch (Exception ex)
        {
            // Mostrar mensaje de error
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Loads the movements created by the user whose code is stored in Preferences. IsBusy is set
    /// while this runs and reset in finally, even after an exception.
    /// </summary>
    private async Task ObtenerMovimientosCaja()
    {
        try
        {
            IsBusy = true;

            // If the preference is missing, an empty string is passed to the service unchanged.
            string PreCodUsuarioLogueado = Preferences.Get("PreCodUsuarioLogueado", string.Empty);

            BaseResponse<List<MovimientoCajaModel>> _respuesta = await _movimientoCajaService.ObtenerMovimientosCajaPorCodigoUsuarioCreador(PreCodUsuarioLogueado);

            if (_respuesta.Success)
            {

                foreach (var item in _respuesta.Data)
                {
                    ListaMovimientosCaja.Add(item);
                }
               
            }
            else
            {
                // On an unsuccessful reply the list is emptied, an alert is shown and Shell goes
                // back one level with "..".
                ListaMovimientosCaja.Clear();

                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "No se encontraron registros de movimientos de caja", RxAlertType.Success);

                //Regresa a la vista anterior
                await Shell.Current.GoToAsync("..");

            }
        }
        catch (Exception ex)
        {
            // Mostrar mensaje de error
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion
}
