/*
 * Backs the page that creates or edits an expense. Shell navigation supplies an existing Gasto and
 * a Ruta through query parameters. ComandoInicial then chooses create or edit mode and fills the
 * fields. CrearActualizarGasto validates the fields, builds a GastoModel and sends it to
 * GastoService. Stored preferences for the logged-in role decide which fields the user may change
 * and whose codes the saved expense carries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System;

namespace JALRONO.ViewModels
{
    [QueryProperty("Gasto", "miGasto")]
    [QueryProperty("Ruta", "miRuta")]
    public partial class GastoViewModel : BaseViewModel
    {
        [ObservableProperty]
        GastoModel _gasto;
        [ObservableProperty]
        RutaModel _ruta;
        [ObservableProperty]
        DateTime _fecha;
        [ObservableProperty]
        string _valor;
        [ObservableProperty]
        string _descripcion;
        [ObservableProperty]
        bool _isEnabledFecha = true;
        [ObservableProperty]
        bool _isVisibleRutas = true;

        #region Propiedades
        private GastoService _gastoService;
        private RutaService _rutaService;
        #endregion

        public GastoViewModel(GastoService gastoService)
        {
            _gastoService = gastoService;
        }

        #region Propiedades
        [ObservableProperty]
        string _textoBoton;
        #endregion

        #region Comandos
        [RelayCommand]
        async Task ComandoInicial()
        {
            try
            {
                // Today is only the default: in edit mode CargarCampos runs later and overwrites
                // it, so this assignment must come first.
                Fecha = DateTime.Today;
                Title = @AppResources.Nuevo_Gasto;

                string rolUsuario = Preferences.Get("PreRolLogueado", "");

                // A Cobrador cannot change the date or see routes. Both flags start true, and only
                // this branch clears them.
                if (rolUsuario == "Cobrador")
                {
                    IsEnabledFecha = false;
                    IsVisibleRutas = false;
                }

                // Gasto comes from the miGasto query parameter, so it must already be set when
                // this command runs for edit mode to be chosen.
                if (Gasto == null)
                {
                    Title = @AppResources.Nuevo_Gasto;
                    TextoBoton = @AppResources.Guardar;
                }
                else
                {
                    Title = @AppResources.Actualizar_gasto;
                    TextoBoton = @AppResources.Guardar_cambios;
                    CargarCampos();
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }

        [RelayCommand]
        async Task CrearActualizarGasto()
        {
            try
            {
                // The checks run before any confirmation or service call, and each stops at the
                // first empty field.
                if (string.IsNullOrEmpty(Valor))
                {
                    await RxAlertHelper.ShowAlertAsync(
                        @AppResources.CampoRequerido,
                        @AppResources.Debes_ingresar_el_valor_del_gasto,
                        RxAlertType.Success);
                    return;
                }

                if (string.IsNullOrEmpty(Descripcion))
                {
                    await RxAlertHelper.ShowAlertAsync(
                        @AppResources.CampoRequerido,
                        @AppResources.Debes_ingresar_la_descripción_del_gasto,
                        RxAlertType.Success);
                    return;
                }

                // Only edits ask for confirmation; a new expense is sent straight away.
                if (Gasto != null)
                {
                    if (!await Shell.Current.DisplayAlertAsync(
                        @AppResources.Confirmación,
                        @AppResources.Realmente_deseas_modificar_los_datos_del_gasto_,
                        @AppResources.Aceptar,
                        @AppResources.Cancelar))
                    {
                        return;
                    }
                }

                // Commas become dots before parsing with the invariant culture, so "12,50" and
                // "12.50" both give 12.50. For a Jefe, the creator is the user's own code and
                // IdCobrador is 0. For any other role, the creator is the stored boss code and
                // IdCobrador is the logged-in collector's id. IdGasto and IdRuta fall back to 0
                // when no Gasto or Ruta was passed.
                GastoModel gastoCrear = new GastoModel
                {
                    IdGasto = Gasto != null ? Gasto.IdGasto : 0,
                    FechaGasto = Fecha.Date,
                    ValorGasto = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                    DetalleGasto = Descripcion,
                    CodigoUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Jefe" ?
                            Preferences.Get("PreCodUsuarioLogueado", "") : Preferences.Get("PreCodigoJefe", ""),
                    IdCobrador = Preferences.Get("PreRolLogueado", "") == "Jefe" ?
                            0 : Preferences.Get("PreIdCobradorLogueado", 0),
                    IdRuta = Ruta != null ? Ruta.IdRuta : 0
                };

                var respuesta = await _gastoService.CrearActualizarGasto(gastoCrear);
                // The service's message is shown, and the page closes only when the expense was saved.
                await ShowMessageHelper.ShowMessage(respuesta.Message);
                if (!respuesta.Success) return;

                await Shell.Current.GoToAsync("..");

                //Limpiamos los campos
                Fecha = DateTime.Today;
                // The inputs are emptied after navigating back, because ComandoInicial resets only
                // the date and would otherwise leave the old value and description.
                Valor = String.Empty;
                Descripcion = String.Empty;
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        #endregion

        #region Metodos
        void CargarCampos()
        {
            Fecha = Gasto.FechaGasto;
            // ToString uses the current culture and may write a comma as the decimal separator.
            // CrearActualizarGasto turns that comma back into a dot before parsing.
            Valor = Gasto.ValorGasto.ToString();
            Descripcion = Gasto.DetalleGasto;
        }
        #endregion
    }
}
