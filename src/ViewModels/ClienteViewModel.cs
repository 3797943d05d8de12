/*
 * Backs a form that creates a client on a given route or edits an existing one. The client and
 * route arrive as the Shell query parameters "miCliente" and "miRuta". ComandoInicial must run
 * first: from whether Cliente is null and from the stored role, it sets create or edit mode and
 * which controls show, and in edit mode it loads the routes and copies the client into the bound
 * fields. CrearActualizarCliente then validates those fields, works out the client's position on
 * its route, renumbers neighbouring clients when an edit moves that position, saves through
 * ClienteService and navigates back. The role, user codes and refresh flags are shared with other
 * screens through Preferences keys.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(Cliente), "miCliente")]
[QueryProperty(nameof(Ruta), "miRuta")]
public partial class ClienteViewModel : BaseViewModel
{
    /// <summary>
    /// Filled from the "miCliente" query parameter. A null value means create mode, and that null
    /// check drives most branches below.
    /// </summary>
    [ObservableProperty]
    private ClienteModel cliente;

    /// <summary>
    /// Filled from "miRuta". In create mode its IdRuta is the route the new client is stored on,
    /// and its name goes into the title.
    /// </summary>
    [ObservableProperty]
    private RutaModel ruta;

    [ObservableProperty]
    private string numDocumento;

    [ObservableProperty]
    private string nombres;

    [ObservableProperty]
    private string apellidos;

    [ObservableProperty]
    private string direccion;

    [ObservableProperty]
    private string numeroContacto;

    /// <summary>
    /// Held as text because it is bound to an entry. CrearActualizarCliente converts it with
    /// Convert.ToInt32, so non-numeric text ends up in that method's catch block.
    /// </summary>
    [ObservableProperty]
    private string posicionCliente;

    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private string nota;

    /// <summary>
    /// Route picked in the list while editing. CrearActualizarCliente compares its IdRuta with
    /// Cliente.IdRuta to choose between moving the client to another route and reordering it within
    /// the same route.
    /// </summary>
    [ObservableProperty]
    private RutaModel rutaSeleccionada;

    /// <summary>
    /// Filled by ObtenerRutas only in edit mode. The getter-only property keeps bindings on the
    /// same collection instance.
    /// </summary>
    public ObservableCollection<RutaModel> ListaRutas { get; } = new();

    [ObservableProperty]
    private string textoBoton;

    private readonly ClienteService _clienteService;
    private readonly RutaService _rutaService;
    private readonly PrestamoService _prestamoService;
    private readonly PagoService _pagoService;

    /// <summary>
    /// True only in edit mode, and the required-position check in CrearActualizarCliente depends on
    /// this flag.
    /// </summary>
    [ObservableProperty]
    private bool isVisiblePosicion;

    [ObservableProperty]
    private bool isVisibleBtnEliminar;

    [ObservableProperty]
    private bool isVisibleRutas;

    /// <summary>
    /// Cleared for the "Cobrador" role, so the registration date keeps its default of today.
    /// </summary>
    [ObservableProperty]
    private bool isEnabledFecha = true;

    [ObservableProperty]
    private DateTime fechaRegistro = DateTime.Today;

    public ClienteViewModel(ClienteService clienteService, RutaService rutaService, PrestamoService prestamoService, PagoService pagoService)
    {
        _clienteService = clienteService;
        _rutaService = rutaService;
        _prestamoService = prestamoService;
        _pagoService = pagoService;
    }

    /// <summary>
    /// Create mode returns early without loading routes, so ListaRutas stays empty and
    /// RutaSeleccionada stays null. The save path reads RutaSeleccionada only when Cliente is set.
    /// </summary>
    [RelayCommand]
    private async Task ComandoInicial()
    {
        try
        {
            if (Preferences.Get("PreRolLogueado", string.Empty) == "Cobrador")
            {
                IsEnabledFecha = false;
            }

            if (Cliente == null)
            {
                Title = $"{AppResources.Nuevo_cliente_en} {Ruta.NombreRuta}";
                IsVisiblePosicion = false;
                TextoBoton = $"{AppResources.Guardar}";
                IsVisibleBtnEliminar = false;
                return;
            }
            else
            {
                Title = $"{AppResources.Actualizar_cliente}";
                IsVisiblePosicion = true;
                TextoBoton = $"{AppResources.Guardar_cambios}";

                // Only the "Jefe" role sees the route picker and the delete button.
                if (Preferences.Get("PreRolLogueado", string.Empty) == "Jefe")
                {
                    IsVisibleRutas = true;
                    IsVisibleBtnEliminar = true;
                }
                else
                {
                    IsVisibleRutas = false;
                    IsVisibleBtnEliminar = false;
                }

                // Routes must be loaded before CargarCampos, because it looks up the entry in
                // ListaRutas that matches Cliente.IdRuta and selects it.
                await ObtenerRutas();
                CargarCampos();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Checks run in order and each failure shows an alert and returns. After the checks it picks a
    /// route and position, renumbers neighbours when needed, saves, sets refresh flags and
    /// navigates.
    /// </summary>
    [RelayCommand]
    private async Task CrearActualizarCliente()
    {
        try
        {
            if (!string.IsNullOrEmpty(NumDocumento))
            {
                // Upper-casing and trimming come before the pattern check. For example, " ab12 "
                // becomes "AB12" and passes, while "AB-12" or "AB 12" fails.
                NumDocumento = NumDocumento.ToUpper().Trim();

                if (!System.Text.RegularExpressions.Regex.IsMatch(NumDocumento, @"^[A-Za-z0-9]+$"))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "El documento de identidad solo puede contener números (0-9) y letras (A-Z), sin espacios ni símbolos.", RxAlertType.Success);
                    return;
                }
            }

            // The duplicate lookup runs only for a new client or a changed number, so an edited
            // client that keeps its number is not matched against itself. An empty number skips
            // both checks.
            if (!string.IsNullOrEmpty(NumDocumento) && (Cliente == null || Cliente.NumDocCliente != NumDocumento))
            {
                if (!await ValidarClientesPorNumeroDocumento(NumDocumento)) return;
            }

            if (string.IsNullOrEmpty(Nombres))
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_ingresar_el_nombre_del_cliente ?? ""}", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(Apellidos))
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_ingresar_apellidos_del_cliente ?? ""}", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(Direccion))
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_ingresar_dirección_del_cliente ?? ""}", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(NumeroContacto))
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_ingresar_número_de_contácto ?? ""}", RxAlertType.Success);
                return;
            }

            // The position is required only when its field is visible, which means edit mode.
            if (IsVisiblePosicion && string.IsNullOrEmpty(PosicionCliente))
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_ingresar_la_posición_del_cliente_en_la_ruta ?? ""}", RxAlertType.Success);
                return;
            }

            // A "Jefe" who is editing must pick a route, because RutaSeleccionada.IdRuta is read
            // further down.
            if (Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" && Cliente != null && RutaSeleccionada == null)
            {
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_seleccionar_una_ruta ?? ""}", RxAlertType.Success);
                return;
            }

            DialogService.ShowLoading($"{AppResources.Procesando__un_momento_por_favor ?? ""}", false);

            // Prefers the passed route, then the client's own route. A result of 0 means neither
            // is known.
            var idRuta = Ruta?.IdRuta ?? Cliente?.IdRuta ?? 0;
            if (idRuta == 0)
            {
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync($"{AppResources.CampoRequerido ?? ""}", $"{AppResources.Debes_seleccionar_una_ruta ?? ""}", RxAlertType.Success);
                return;
            }

            var listaClientesPorRuta = await _clienteService.ObtenerClientesPorIdRuta(idRuta.ToString());
            var listaClientes = listaClientesPorRuta;

            // The limit comes from a preference whose default "0" turns the check off, and it
            // applies only to new clients. For example, with a limit of 50, a route that already
            // holds 50 clients rejects the new one.
            var maximoPermitido = Convert.ToInt32(Preferences.Get("PreMaximoClientesPorRuta", "0"));
            if (maximoPermitido > 0 && Cliente == null && listaClientes.Data != null && listaClientes.Data.Count >= maximoPermitido)
            {
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync($"{AppResources.Alerta ?? ""}", $"{AppResources.No_se_permiten_más_clientes_para_esta_ruta ?? ""}", RxAlertType.Success);
                return;
            }

            var lista = new List<ClienteModel>();
            // A "Jefe" uses their own code and any other role uses their jefe's code.
            // ValidarClientesPorNumeroDocumento and ObtenerRutas follow the same rule.
            var codigoUsuario = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" ? Preferences.Get("PreCodUsuarioLogueado", string.Empty) : Preferences.Get("PreCodigoJefe", string.Empty);

            int nuevaPosicion = 0;

            // A new client is placed after the highest existing position: positions 1, 2 and 5
            // give 6. An empty route or a failed lookup gives 1.
            if (Cliente == null)
            {
                var listaClientesRespuesta = await _clienteService.ObtenerClientesPorIdRuta(idRuta.ToString());
                if (listaClientesRespuesta.Success)
                {
                    lista = listaClientesRespuesta.Data;
                    if (lista.Count > 0)
                        nuevaPosicion = lista.Max(c => c.PosicionCliente) + 1;
                    else
                        nuevaPosicion = 1;
                }
                else
                {
                    nuevaPosicion = 1;
                }
            }
            else
            {
                // A client moved to another route is appended after that route's highest position.
                // On the same route, the position typed in the form is used.
                if (RutaSeleccionada.IdRuta != Cliente.IdRuta)
                {
                    var listaClientesRespuesta = await _clienteService.ObtenerClientesPorIdRuta(RutaSeleccionada.IdRuta.ToString());
                    if (listaClientesRespuesta.Success)
                    {
                        lista = listaClientesRespuesta.Data;
                        if (lista.Count > 0)
                            nuevaPosicion = lista.Max(c => c.PosicionCliente) + 1;
                        else
                            nuevaPosicion = 1;
                    }
                    else
                    {
                        nuevaPosicion = 1;
                    }
                }
                else
                {
                    nuevaPosicion = Convert.ToInt32(PosicionCliente);
                }
            }

            // IdCliente 0 marks a new record. When editing, coordinates and saldo are carried over
            // from the existing client, and for a new one they start at zero. IdCobrador is 0 when
            // a "Jefe" saves.
            var clienteNuevo = new ClienteModel
            {
                IdCliente = Cliente != null ? Cliente.IdCliente : 0,
                NumDocCliente = NumDocumento,
                NombresCliente = Nombres,
                ApellidosCliente = Apellidos,
                FechaRegistroCliente = FechaRegistro,
                DireccionCliente = Direccion,
                NumeroContactoCliente = NumeroContacto,
                PosicionCliente = nuevaPosicion,
                IdRuta = Cliente == null ? idRuta : RutaSeleccionada.IdRuta,
                CodigoUsuarioCreador = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" ? codigoUsuario : Preferences.Get("PreCodigoJefe", string.Empty),
                IdCobrador = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" ? 0 : Preferences.Get("PreIdCobradorLogueado", 0),
                EmailCliente = Email,
                Nota = Nota,
                Latitud = Cliente != null ? Cliente.Latitud : 0,
                Longitud = Cliente != null ? Cliente.Longitud : 0,
                Saldo = Cliente != null ? Cliente.Saldo : 0
            };

            // In edit mode, clients on the route with a position of 0 or less first get real
            // numbers. This fixes the upper bound used to validate the typed position.
            if (Cliente != null)
            {
                var listaNueva = new List<ClienteModel>();
                listaNueva = listaClientes.Data;
                var maximaPosicion = 0;

                // The maximum is recomputed on each pass and includes positions just assigned. For
                // example, 1, 2, 0, 0 becomes 1, 2, 3, 4, and each changed client is saved.
                foreach (var cliente in listaNueva)
                {
                    maximaPosicion = listaNueva.Max(c => c.PosicionCliente);

                    if (cliente.PosicionCliente <= 0)
                    {
                        maximaPosicion++;
                        cliente.PosicionCliente = maximaPosicion;

                        await _clienteService.ActualizarPosicionCliente(cliente);
                    }
                }

                // posMaxima is the highest position on the route after that numbering, and it
                // becomes the upper limit in the range check below.
                var posMaxima = listaNueva != null ? maximaPosicion : 1;

                // Only a same-route edit reorders neighbours. A route change has already been
                // given an appended position.
                if (RutaSeleccionada.IdRuta == Cliente.IdRuta)
                {
                    // Allowed range is 1 to posMaxima. For example, with 8 clients, typing 9 or 0
                    // is rejected.
                    if (clienteNuevo.PosicionCliente > posMaxima || clienteNuevo.PosicionCliente < 1)
                    {
                        DialogService.HideLoading();
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", $"{AppResources.La_posición_que_ingresaste_para_este_cliente_no_es_permitida__no_puede_ser_menor_a_1_ni_mayor_a} {posMaxima}", RxAlertType.Success);
                        return;
                    }
                    else
                    {
                        // When the client moves toward the front, each client returned, in order,
                        // gets consecutive positions starting one after the new position. If the
                        // clients at 2, 3 and 4 come back, they become 3, 4 and 5, which leaves 2
                        // for the edited client.
                        if (clienteNuevo.PosicionCliente < Cliente.PosicionCliente)
                        {
                            var posicionAnterior = Cliente.PosicionCliente;
                            var listaClientesAActualizar = new List<ClienteModel>();
                            var listaClientesDesdePosNuevaAsc = await _clienteService.ObtenerClientesDesdePosicionNuevaAscendentePorRuta(idRuta.ToString(), clienteNuevo.PosicionCliente, posicionAnterior);

                            int posicion = clienteNuevo.PosicionCliente + 1;

                            foreach (var cliente in listaClientesDesdePosNuevaAsc.Data)
                            {
                                cliente.PosicionCliente = posicion;
                                posicion = cliente.PosicionCliente + 1;
                                await _clienteService.ActualizarPosicionCliente(cliente);
                            }
                        }
                        else if (clienteNuevo.PosicionCliente > Cliente.PosicionCliente)
                        {
                            var posicionAnterior = Cliente.PosicionCliente;
                            var listaClientesAActualizar = new List<ClienteModel>();
                            var listaClientesDesdePosNuevaDsc = await _clienteService.ObtenerClientesDesdePosicionNuevaDescendentePorRuta(idRuta.ToString(), clienteNuevo.PosicionCliente, posicionAnterior);

                            int posicion = clienteNuevo.PosicionCliente - 1;

                            foreach (var cliente in listaClientesDesdePosNuevaDsc.Data)
                            {
                                cliente.PosicionCliente = posicion;
                                posicion = cliente.PosicionCliente - 1;
                                await _clienteService.ActualizarPosicionCliente(cliente);
                            }
                        }
                    }
                }
                listaNueva = null;
            }

            // The client is saved after its neighbours have been renumbered.
            var clienteCreadoActualizado = await _clienteService.CrearActualizarCliente(clienteNuevo);

            // Set to true first. After a successful update it is overwritten according to whether
            // the position changed.
            Preferences.Set("PreRefrescarListaClientes", true);

            if (clienteCreadoActualizado.Success)
            {
                // Returned Data that is not null is treated as a creation, and its IdCliente is
                // used below. Null Data is treated as an update.
                if (clienteCreadoActualizado.Data != null)
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync($"{AppResources.Registro_exitoso ?? ""}", $"{AppResources.Cliente_registrado_correctamente ?? ""}", RxAlertType.Success);
                    Preferences.Set("PreRefrescarListaRutas", true);
                }
                else
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync($"{AppResources.ActualizacionExitosa ?? ""}", $"{AppResources.Los_datos_del_cliente_fueron_actualizados_correctamente ?? ""}", RxAlertType.Success);

                    if (clienteNuevo.PosicionCliente != Cliente.PosicionCliente)
                    {
                        Preferences.Set("PreRefrescarListaClientes", true);
                    }
                    else
                    {
                        Preferences.Set("PreRefrescarListaClientes", false);
                    }
                }

                // Clears the bound fields before navigating. Cliente is left untouched, so the
                // branch below can still tell create from edit.
                LimpiarCampos();

                if (Cliente == null)
                {
                    clienteNuevo.IdCliente = clienteCreadoActualizado.Data.IdCliente;
                    var parametros = new Dictionary<string, object>
                    {
                        { "miCliente", clienteNuevo }
                    };

                    // Closes the form. If the last cash closing is before today, it opens
                    // PrestamoView with the new client. Otherwise it pops one more page.
                    await Shell.Current.GoToAsync("..");
                    if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date < DateTime.Now.Date)
                    {
                        await Shell.Current.GoToAsync("PrestamoView", false, parametros);
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("..");
                    }
                }
                else
                {
                    clienteNuevo.NombreRuta = RutaSeleccionada.NombreRuta;

                    // After an edit, listeners receive the updated client, with the chosen route's
                    // name filled in, without reloading.
                    WeakReferenceMessenger.Default.Send(new SendClienteMessage(clienteNuevo));
                    await Shell.Current.GoToAsync("..");
                }
            }
            else
            {
                // On a failed save the loading dialog is hidden by the finally block.
                await RxAlertHelper.ShowAlertAsync($"{AppResources.Alerta ?? ""}", clienteCreadoActualizado.Message, RxAlertType.Error);
            }
        }
        catch (Exception ex)
        {
            DialogService.HideLoading();
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Runs on every exit, including the early returns. It marks the route list for refresh
            // and hides the loading dialog.
            Preferences.Set("PreRefrescarListaRutas", true);
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Shows an alert and returns false when any client with this document exists under the user's
    /// jefe code. It returns true when none is found, including when the response or its data is
    /// null.
    /// </summary>
    private async Task<bool> ValidarClientesPorNumeroDocumento(string numDocumento)
    {
        var codigoUsuario = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" ? Preferences.Get("PreCodUsuarioLogueado", string.Empty) : Preferences.Get("PreCodigoJefe", string.Empty);

        var clientesExistentes = await _clienteService.ObtenerClientesPorNumeroDocumento(numDocumento, codigoUsuario);

        int cantidad = clientesExistentes?.Data?.Count ?? 0;

        if (cantidad > 0)
        {
            string mensaje = cantidad == 1
                ? $"{AppResources.Ya_se_encuentra_registrado} {cantidad} cliente"
                : $"{AppResources.Ya_se_encuentra_registrado} {cantidad} clientes";

            DialogService.HideLoading();
            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, $"{mensaje} {AppResources.con_este_número_de_documento_de_identidad}", RxAlertType.Success);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies Cliente into the bound fields and needs ListaRutas already loaded. If no route
    /// matches Cliente.IdRuta, RutaSeleccionada keeps its previous value.
    /// </summary>
    private void CargarCampos()
    {
        NumDocumento = Cliente.NumDocCliente;
        Nombres = Cliente.NombresCliente;
        Apellidos = Cliente.ApellidosCliente;
        Direccion = Cliente.DireccionCliente;
        NumeroContacto = Cliente.NumeroContactoCliente;
        Email = Cliente.EmailCliente;
        Nota = Cliente.Nota;

        foreach (var ruta in ListaRutas)
        {
            if (ruta.IdRuta == Cliente.IdRuta)
            {
                RutaSeleccionada = ruta;
                break;
            }
        }
        PosicionCliente = Cliente.PosicionCliente.ToString();
        FechaRegistro = Cliente.FechaRegistroCliente;
    }

    /// <summary>
    /// Errors are shown here instead of being rethrown, so ComandoInicial still goes on to
    /// CargarCampos.
    /// </summary>
    private async Task ObtenerRutas()
    {
        try
        {
            var codigoUsuario = Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" ? Preferences.Get("PreCodUsuarioLogueado", string.Empty) : Preferences.Get("PreCodigoJefe", string.Empty);

            var rutas = await _rutaService.ObtenerRutasPorCodigoUsuarioCreador(codigoUsuario);

            foreach (var item in rutas.Data)
            {
                ListaRutas.Add(item);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Resets the text fields and the date to today. The position, note and selected route keep
    /// their current values.
    /// </summary>
    private void LimpiarCampos()
    {
        NumDocumento = string.Empty;
        Nombres = string.Empty;
        Apellidos = string.Empty;
        FechaRegistro = DateTime.Today;
        Direccion = string.Empty;
        NumeroContacto = string.Empty;
        Email = string.Empty;
    }
}
