/*
 * View model for a page that lists the clients of one route, passed in through the Shell query
 * parameter "miRuta", whose credits are overdue with balance still owed. The initial command fills
 * ListaClientes once from ClienteService, sorted by route and then by client position, and
 * navigates back when nothing comes back. Per-row commands open a contact link or the phone
 * dialer, capture the device's GPS position and save it on the client, open the map, or open the
 * selected client's loan list. The commands share the client objects held in ListaClientes, so a
 * saved coordinate shows up in the list without reloading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Collections.ObjectModel;
using Preferences = Microsoft.Maui.Storage.Preferences;

namespace JALRONO.ViewModels
{
    [QueryProperty(nameof(Ruta), "miRuta")]
    public partial class ListaClientesConCreditosVencidosViewModel : BaseViewModel
    {
        #region PROPIEDADES
        /// <summary>
        /// Not an observable property, but the collection itself raises change notifications, so
        /// the Clear and Add calls below update the bound list.
        /// </summary>
        public ObservableCollection<ClienteModel> ListaClientes { get; set; } = [];

        /// <summary>
        /// Set by Shell from the "miRuta" query parameter; it must be set before ComandoInicial
        /// runs because the fetch reads its IdRuta.
        /// </summary>
        [ObservableProperty]
        private RutaModel ruta;

        [ObservableProperty]
        private ClienteModel clienteSeleccionado;

        private readonly ClienteService _clienteService;
        private CancellationTokenSource _cancelTokenSource;
        private bool _isCheckingLocation;
        #endregion

        #region CONSTRUCTORES
        public ListaClientesConCreditosVencidosViewModel(ClienteService clienteService)
        {
            Title = "Créditos vencidos con saldo pendiente";
            _clienteService = clienteService;
        }
        #endregion

        #region COMANDOS
        [RelayCommand]
        private async Task ComandoInicial()
        {
            try
            {
                // Loads only when the list is empty, so returning to this page keeps the current
                // list instead of fetching it again.
                if (!ListaClientes.Any())
                {
                    await ObtenerCreditosVencidosConCuotasPendientes(Ruta);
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
        private async Task ObtenerCreditosVencidosConCuotasPendientes(RutaModel miRuta)
        {
            try
            {
                if (ListaClientes.Any())
                {
                    ListaClientes.Clear();
                }
                DialogService.ShowLoading(AppResources.Obteniendo_créditos_vencidos_con_saldo_pendiente__un_momento_por_favor__ ?? "", false);
                // A "Cobrador" role queries with the stored boss code, and any other role queries
                // with its own user code; a missing preference yields an empty string.
                string codUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Cobrador"
                ?
                Preferences.Get("PreCodigoJefe", "") : Preferences.Get("PreCodUsuarioLogueado", "");
                BaseResponse<List<ClienteModel>> response = await _clienteService.ObtenerClientesConCreditosVencidosPorCodigoUsuarioCreador(codUsuarioCreador, miRuta.IdRuta);
                if (response != null && response.Success && response.Data != null)
                {
                    // Sorts by route, then by position within the route; for example (route 2, pos
                    // 1), (1, 5), (1, 3) becomes (1, 3), (1, 5), (2, 1).
                    var creditosVencidosOrdenados = response.Data
                        .OrderBy(c => c.IdRuta)
                        .ThenBy(n => n.PosicionCliente);
                    foreach (var credito in creditosVencidosOrdenados)
                    {
                        ListaClientes.Add(credito);
                    }
                }
                else
                {
                    // A failed response and a missing result are treated alike: the message is
                    // shown, then the page goes back one level.
                    await RxAlertHelper.ShowAlertAsync("Resultado de búsqueda", "No se encontraron créditos vencidos con saldo pendiente.", RxAlertType.Success);
                    await Shell.Current.GoToAsync("..");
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
        private async Task IrAListaCreditosView()
        {
            if (ClienteSeleccionado == null)
            {
                await RxAlertHelper.ShowAlertAsync("Error", "No se ha seleccionado ningún cliente.", RxAlertType.Success);
                return;
            }
            // The client object itself, not a copy or its id, goes to ListaPrestamosView under the
            // "miCliente" key.
            var parameters = new Dictionary<string, object>
            {
                { "miCliente", ClienteSeleccionado }
            };
            await Shell.Current.GoToAsync("ListaPrestamosView", true, parameters);
            return;
        }
        [RelayCommand]
        private async Task OpenWhatsapp(ClienteModel _cliente)
        {
            try
            {
                // The stored contact number is appended to the link exactly as it is, with no
                // cleanup of spaces or symbols.
                await Launcher.OpenAsync("https://wa.me/" + _cliente.NumeroContactoCliente);
            }
            catch (Exception ex)
            {
                await Helpers.ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        [RelayCommand]
        public static void Llamar(ClienteModel _cliente)
        {
            try
            {
                string telefono = _cliente.NumeroContactoCliente;                
                // On devices without a dialer, nothing happens and no message is shown.
                if (PhoneDialer.Default.IsSupported)
                {
                    PhoneDialer.Default.Open(telefono);
                }
            }
            catch (Exception ex)
            {
                ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
        }
        [RelayCommand]
        private async Task ObtenerUbicacionActual(ClienteModel _cliente)
        {
            try
            {
                // A coordinate counts as marked only when both values are non-zero, so the user is
                // asked before it is overwritten. If either value is zero, capture starts without
                // asking.
                if (_cliente.Latitud != 0 && _cliente.Longitud != 0)
                {
                    bool confirmacion = await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", AppResources.El_cliente_ya_tiene_una_coordenada_marcada__desea_volver_a_obtener_las_coordenadas_del_cliente + " " + _cliente.NombreCompletoCliente + "?", AppResources.Si ?? "", AppResources.No ?? "");
                    if (!confirmacion)
                        return;
                    await GetCurrentLocation(_cliente!);
                }
                else
                {
                    await GetCurrentLocation(_cliente!);
                }
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }
            finally
            {
                _isCheckingLocation = false;
            }
        }
        [RelayCommand]
        private async Task VerEnMapa(ClienteModel _cliente)
        {
            // Uses the same rule as coordinate capture: a zero latitude or longitude means the
            // client has no usable point yet.
            if (_cliente.Latitud == 0 || _cliente.Longitud == 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_cliente_aún_no_tiene_marcada_su_coordenada__recuerda_marcar_la_coordenada_en_el_punto_donde_se_encuentra_el_cliente_ ?? "", RxAlertType.Success);
                return;
            }
            var parameters = new Dictionary<string, object>
            {
                { "miCliente", _cliente }
            };
            await Shell.Current.GoToAsync("MapaView", true, parameters);
        }
        #endregion
        #region METODOS
        /// <summary>
        /// Reads one position fix and, if one arrives, writes it onto the client and saves the
        /// whole client through CrearActualizarCliente. A null fix ends the method silently, with
        /// no change and no message. Errors are reported here, and the loading dialog is always
        /// closed.
        /// </summary>
        async Task GetCurrentLocation(ClienteModel _cliente)
        {
            DialogService.ShowLoading(AppResources.Se_están_obteniendo_las_coordenadas__un_momento_por_favor__ ?? "", false);
            try
            {
                _isCheckingLocation = true;
                // Asks for the best accuracy but gives up after 10 seconds.
                GeolocationRequest request = new(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                // A new token source replaces the field on each call, so the field always refers
                // to the latest request.
                _cancelTokenSource = new CancellationTokenSource();
                Location? location = await Geolocation.Default.GetLocationAsync(request, _cancelTokenSource.Token);
                if (location != null)
                {
                    // The client object from the list is changed in place before it is sent to the
                    // service, so the list holds the new coordinates once they are saved.
                    (double latitud, double longitud) = (_cliente.Latitud, _cliente.Longitud);
                    _cliente.Latitud = location.Latitude;
                    _cliente.Longitud = location.Longitude;
                    BaseResponse<CrearClienteResponse> response = await _clienteService.CrearActualizarCliente(_cliente);
                    // On failure the previous coordinates are restored, so the list never shows a
                    // position the service did not store.
                    if (!response.Success)
                    {
                        (_cliente.Latitud, _cliente.Longitud) = (latitud, longitud);
                        await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", response.Message ?? "", RxAlertType.Error);
                        return;
                    }

                    // Shows the raw latitude and longitude just saved, so the user can judge the
                    // fix and capture it again if it is off.
                    await RxAlertHelper.ShowAlertAsync(AppResources.Ubicación_Actual ?? "", $"La ubicación actual del cliente fué almacenada correctamente.\n\nLatitud: {location.Latitude}\nLongitud: {location.Longitude} \n\nAhora puedes ver este punto en el mapa mediante el botón 'Mapa'." + $"\n\nSi ves que el punto en el mapa no es muy exacto, puedes volver a marcar la coordenada para mejorar su exactitud.", RxAlertType.Success);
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
        #endregion
    }
}
