/*
 * Drives a cash-box screen where a logged-in "Jefe" or "Supervisor" picks a collector or their own
 * box, sees that person's stored bases (an initial box and later closings), creates an initial
 * base, deletes the newest loaded base, and records money entries and exits; any other role only
 * sees its own list. Most commands read the role from the "PreRolLogueado" preference each time
 * rather than caching it. ComandoInicial loads the collector picker once and then calls
 * ObtenerCierresDeCaja, which sets the visibility flags, nombrePersona, TextoBtnEliminarCaja and
 * _ultimoCierreDeCaja. The delete and movement commands rely on those fields, and changing the
 * selected collector reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels;

public partial class AdministracionDeCajaViewModel : BaseViewModel
{
    /// <summary>
    /// The person whose box is shown: IdCobrador 0 is the "Administrador" entry that
    /// ObtenerCobradores adds for the logged-in boss, and a positive id is a collector. Setting it,
    /// null included, reruns the list load through OnCobradorSeleccionadoChanged.
    /// </summary>
    [ObservableProperty]
    CobradorModel cobradorSeleccionado;

    /// <summary>
    /// Defaults to today and is cut to its Date part when used as the base date in GuardarBase and
    /// as the movement date in the entry and exit commands.
    /// </summary>
    [ObservableProperty]
    DateTime fecha = DateTime.Today;

    /// <summary>
    /// Raw amount text. Before Convert.ToDecimal with the invariant culture, commas are turned into
    /// dots, so "1500,50" becomes 1500.50. Text that still fails to parse throws, and the
    /// surrounding catch shows it through ManejoErrores.
    /// </summary>
    [ObservableProperty]
    string valor;

    [ObservableProperty]
    string nota;

    /// <summary>
    /// Services received through the constructor; bases come from _baseService, collectors from
    /// _cobradorService, supervisor routes from _rutaService and money movements from
    /// _movimientoCajaService.
    /// </summary>
    CobradorService _cobradorService;
    RutaService _rutaService;
    BaseService _baseService;
    MovimientoCajaService _movimientoCajaService;
    /// <summary>
    /// Filled only by ObtenerCobradores. ObtenerCierresDeCaja uses a count above zero to choose
    /// picker mode over the boss's own-box mode.
    /// </summary>
    public ObservableCollection<CobradorModel> ListaCobradores { get; } = new();

    /// <summary>
    /// Cleared and refilled on each call to ObtenerCierresDeCaja. Its first item becomes
    /// _ultimoCierreDeCaja, so whatever order the service returns decides which base the delete
    /// command removes.
    /// </summary>
    public ObservableCollection<BaseModel> ListaBases { get; } = new();

    [ObservableProperty]
    string textoLabelHistorial;

    [ObservableProperty]
    bool isVisibleTituloPrincipal = true;

    [ObservableProperty]
    bool isVisibleGridSuperior = true;

    [ObservableProperty]
    bool isVisibleValor = true;

    [ObservableProperty]
    bool isVisibleNota = true;

    [ObservableProperty]
    bool isVisibleBtnEliminarBase = true;

    /// <summary>
    /// Set from how many bases are listed: more than one gives the "delete last closing" wording,
    /// exactly one gives the "delete initial box" wording.
    /// </summary>
    [ObservableProperty]
    string textoBtnEliminarCaja;

    [ObservableProperty]
    bool isVisibleBtnRegistrarCaja;

    /// <summary>
    /// Starts true and is set false when there are no collectors or for roles other than boss and
    /// supervisor. GuardarBase and the movement commands read this flag to decide whether
    /// CobradorSeleccionado is consulted.
    /// </summary>
    [ObservableProperty]
    bool isVisibleCobradores = true;

    [ObservableProperty]
    bool isVisibleLabelHistorial = true;


    [ObservableProperty]
    bool isVisibleBotonesMovimientos;

    /// <summary>
    /// The base the delete command removes. Assigned only in ObtenerCierresDeCaja, and the paths
    /// there that set IsVisibleBtnEliminarBase to true also set this field.
    /// </summary>
    BaseModel? _ultimoCierreDeCaja;
    /// <summary>
    /// Name put into alert and button texts: "Admin" for the boss's own box, otherwise the selected
    /// collector's name. Other roles never assign it, so string concatenation inserts nothing.
    /// </summary>
    string nombrePersona;

    /// <summary>
    /// Stores the four services and sets the page title; no data is loaded until ComandoInicial
    /// runs.
    /// </summary>
    public AdministracionDeCajaViewModel(CobradorService cobradorService, RutaService rutaService, BaseService baseService, MovimientoCajaService movimientoCaja)
    {
        Title = AppResources.ADMINISTRACIÓN_DE_CAJA;
        _cobradorService = cobradorService;
        _rutaService = rutaService;
        _baseService = baseService;
        _movimientoCajaService = movimientoCaja;
    }

    /// <summary>
    /// Hook the toolkit generates for CobradorSeleccionado; it runs after the value changes, so
    /// picking a person in the list reloads that person's bases at once.
    /// </summary>
    partial void OnCobradorSeleccionadoChanged(CobradorModel value)
    {
        ObtenerCierresDeCajaCommand.Execute(null);
    }

    /// <summary>
    /// For boss and supervisor it sets nombrePersona to "Admin" and loads collectors, then loads
    /// bases for every role. On the first load no person is picked yet, so in picker mode
    /// ObtenerCierresDeCaja stops at its "select a person" alert.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            nombrePersona = "Admin";
            // The guard keeps a repeat run of this command from adding the same collectors, and
            // the "Administrador" entry, a second time.
            if (!ListaCobradores.Any())
            {
                await ObtenerCobradores();
            }
        }

        await ObtenerCierresDeCaja();
    }

    /// <summary>
    /// Creates an "INICIAL" base for the chosen person together with an "ENTRADA" movement of the
    /// same amount noted "Caja inicial", then clears the inputs and reloads the list. Supervisors
    /// return at the first check, so only a boss reaches the creating block; other roles only get
    /// the clear and reload.
    /// </summary>
    [RelayCommand]
    async Task GuardarBase()
    {

        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_, AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, RxAlertType.Success);
            return;
        }

        try
        {

            // Stays 0 for the boss's own box and takes the collector id only when a collector with
            // a positive id is selected; the base and the movement both use it.
            int miIdCobrador = 0;

            // Only an empty or null value is caught here; text such as spaces passes and then
            // fails in the decimal conversion, which lands in the catch.
            if (string.IsNullOrEmpty(Valor))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido, "Debes ingresar el valor de la caja de " + nombrePersona, RxAlertType.Success);
                return;
            }

            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {

                // With the picker hidden there are no collectors to choose from, so the base
                // belongs to the logged-in user with IdCobrador 0.
                if (!IsVisibleCobradores)
                {
                    var nuevaBase = new BaseModel()
                    {
                        ValorBase = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                        FechaBase = Fecha.Date,
                        TipoBase = "INICIAL",
                        CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", ""),
                        IdCobrador = miIdCobrador
                    };

                    await _baseService.CrearBase(nuevaBase);
                    await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación, "La caja de " + nombrePersona + " fué registrada satisfactoriamente", RxAlertType.Success);
                }
                else
                {
                    // Id 0 is the "Administrador" picker entry, so this branch also creates the
                    // boss's own base; the next branch handles real collectors.
                    if (CobradorSeleccionado.IdCobrador == 0)
                    {
                        var nuevaBase = new BaseModel()
                        {
                            ValorBase = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                            FechaBase = Fecha.Date,
                            TipoBase = "INICIAL",
                            CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", ""),
                            IdCobrador = miIdCobrador
                        };

                        await _baseService.CrearBase(nuevaBase);
                        await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación, "La caja de " + nombrePersona + " fué registrada satisfactoriamente", RxAlertType.Success);
                    }
                    else if (CobradorSeleccionado.IdCobrador > 0)
                    {
                        miIdCobrador = CobradorSeleccionado.IdCobrador;
                        var nuevaBase = new BaseModel()
                        {
                            ValorBase = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                            FechaBase = Fecha.Date,
                            TipoBase = "INICIAL",
                            CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", ""),
                            IdCobrador = miIdCobrador
                        };

                        await _baseService.CrearBase(nuevaBase);
                        await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación, "La caja inicial del cobrador " + nombrePersona + " fué registrada satisfactoriamente", RxAlertType.Success);
                    }
                }

                // The movement is created after whichever base branch ran, with the same amount
                // and IdCobrador, so the new box also shows up as an entry in the movement
                // history.
                var nuevoMovimiento = new MovimientoCajaModel()
                {
                    Fecha = DateTime.MinValue,
                    Valor = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                    Tipo = "ENTRADA",
                    Nota = "Caja inicial",
                    CodigoUsuarioCreador = Preferences.Get("PreCodUsuarioLogueado", ""),
                    IdCobrador = miIdCobrador
                };

                await _movimientoCajaService.CrearMovimientoCaja(nuevoMovimiento);
            }

            // Both fields are cleared again by the reload's finally block; clearing here also
            // covers roles that skip the creating block.
            Valor = string.Empty;
            Nota = string.Empty;

            await ObtenerCierresDeCaja();

        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Empties the amount and note inputs; ObtenerCierresDeCaja calls it in its finally block, so
    /// every reload discards typed values.
    /// </summary>
    [RelayCommand]
    async Task LimpiarValores()
    {
        Valor = string.Empty;
        Nota = string.Empty;
    }

    /// <summary>
    /// Fills ListaBases and sets the screen flags in one of three modes: picker mode when
    /// collectors are loaded, the boss's own box when none are, and a plain own list for other
    /// roles. It also sets nombrePersona, TextoBtnEliminarCaja and _ultimoCierreDeCaja for the
    /// delete command.
    /// </summary>
    [RelayCommand]
    async Task ObtenerCierresDeCaja()
    {
        try
        {
            // Errors are caught by the inner catch, while the outer finally still runs on the
            // early returns, so IsBusy is reset and the inputs are cleared on every exit.
            try
            {
                IsBusy = true;
                // The list is emptied before any request, so a failed or empty response leaves it
                // empty instead of showing the previous person's bases.
                ListaBases.Clear();

                if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
                {
                    if (ListaCobradores.Count > 0)
                    {
                        // A null selection, such as on the first load before any pick, stops here
                        // with a prompt and loads nothing.
                        if (CobradorSeleccionado == null)
                        {
                            await RxAlertHelper.ShowAlertAsync(AppResources.Información, AppResources.Debes_seleccionar_una_persona_de_la_lista, RxAlertType.Success);
                            return;
                        }

                        IsVisibleValor = true;
                        IsVisibleNota = true;

                        nombrePersona = CobradorSeleccionado.NombreCobrador;

                        // For the boss's own box the query is by creator code, which also returns
                        // bases the boss created for collectors; the IdCobrador == 0 filter keeps
                        // only the boss's own.
                        if (CobradorSeleccionado.IdCobrador == 0)
                        {
                            var codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");

                            var responseListaBases = await _baseService.ObtenerBasesPorCodigoUsuarioCreador(codUsuario);
                            if (responseListaBases.Success)
                            {
                                var basesDelJefe = responseListaBases.Data.Where(a => a.IdCobrador == 0);
                                foreach (var item in basesDelJefe)
                                {
                                    ListaBases.Add(item);
                                }

                                if (ListaBases.Count > 0)
                                {
                                    IsVisibleBotonesMovimientos = true;
                                    IsVisibleBtnRegistrarCaja = false;
                                    IsVisibleLabelHistorial = true;
                                    IsVisibleBtnEliminarBase = true;

                                    TextoLabelHistorial = AppResources.Historial_cierres_de_caja_de + " " + nombrePersona;
                                    _ultimoCierreDeCaja = ListaBases.First();

                                    // With three own bases the button offers deleting the last
                                    // closing; with one only the initial box exists, so it offers
                                    // deleting that.
                                    if (ListaBases.Count > 1)
                                    {
                                        TextoBtnEliminarCaja = AppResources.Eliminar_último_cierre_de_caja_de_jefe;
                                    }
                                    else
                                    {
                                        TextoBtnEliminarCaja = AppResources.Eliminar_la_caja_inicial_de_jefe;
                                    }
                                }
                                else
                                {
                                    IsVisibleBotonesMovimientos = false;
                                    IsVisibleBtnRegistrarCaja = true;
                                    IsVisibleLabelHistorial = false;
                                    IsVisibleBtnEliminarBase = false;

                                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.El_jefe_aún_no_tiene_caja_registrada_, RxAlertType.Success);
                                }
                            }
                            else
                            {
                                IsVisibleBotonesMovimientos = false;
                                IsVisibleBtnRegistrarCaja = true;
                                IsVisibleLabelHistorial = false;
                                IsVisibleBtnEliminarBase = false;

                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.El_jefe_aún_no_tiene_caja_registrada_, RxAlertType.Success);
                            }
                        }
                        else if (CobradorSeleccionado.IdCobrador > 0)
                        {
                            // A collector's bases are fetched by collector id, and the button text
                            // uses the response count: two or more give the last-closing wording,
                            // one gives the initial-box wording.
                            var idCobrado = CobradorSeleccionado.IdCobrador;

                            var responseListaBaseCobrador = await _baseService.ObtenerBasesPorIdCobrador(idCobrado);
                            if (responseListaBaseCobrador.Success)
                            {
                                IsVisibleBotonesMovimientos = true;
                                IsVisibleBtnRegistrarCaja = false;
                                IsVisibleLabelHistorial = true;
                                IsVisibleBtnEliminarBase = true;

                                TextoLabelHistorial = AppResources.Historial_cierres_de_caja_de + " " + nombrePersona;

                                foreach (var item in responseListaBaseCobrador.Data)
                                {
                                    ListaBases.Add(item);
                                }

                                _ultimoCierreDeCaja = ListaBases.First();

                                if (responseListaBaseCobrador.Data.Count > 1)
                                {
                                    TextoBtnEliminarCaja = AppResources.Eliminar_último_cierre_de_caja_de + " " + nombrePersona;
                                }
                                else
                                {
                                    TextoBtnEliminarCaja = AppResources.Eliminar_la_caja_inicial_de + " " + nombrePersona;
                                }
                            }
                            else
                            {
                                IsVisibleBotonesMovimientos = false;
                                IsVisibleBtnRegistrarCaja = true;
                                IsVisibleLabelHistorial = false;
                                IsVisibleBtnEliminarBase = false;

                                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.El_cobrador_aún_no_tiene_caja_registrada_, RxAlertType.Success);
                            }
                        }
                        else
                        {
                            // Reached only for a negative id, which neither picker branch handles;
                            // every action button is hidden.
                            IsVisibleBotonesMovimientos = false;
                            IsVisibleBtnRegistrarCaja = false;
                            IsVisibleLabelHistorial = false;
                            IsVisibleBtnEliminarBase = false;

                            await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_seleccionar_sobre_quien_deseas_ver_la_lista_de_cierres_de_caja, RxAlertType.Success);
                        }
                    }
                    else
                    {
                        // No collectors were loaded: for a boss this follows a failed collector
                        // fetch, for a supervisor also an empty assignment. The boss's own bases
                        // are shown and the picker is hidden.
                        IsVisibleCobradores = false;

                        var codUsuario = Preferences.Get("PreCodUsuarioLogueado", "");

                        var responseListaBases = await _baseService.ObtenerBasesPorCodigoUsuarioCreador(codUsuario);
                        // Requires at least one own base (IdCobrador 0). Here the button always
                        // uses the last-closing wording, whatever the count, and
                        // _ultimoCierreDeCaja is the first own base in response order.
                        if (responseListaBases.Success && responseListaBases.Data.Any(a => a.IdCobrador == 0))
                        {
                            IsVisibleLabelHistorial = true;
                            TextoLabelHistorial = AppResources.Historial_cierres_de_caja_de_Jefe;

                            IsVisibleBtnRegistrarCaja = false;
                            IsVisibleBotonesMovimientos = true;
                            IsVisibleBtnEliminarBase = true;
                            _ultimoCierreDeCaja = responseListaBases.Data.First(a => a.IdCobrador == 0);

                            TextoBtnEliminarCaja = AppResources.Eliminar_último_cierre_de_caja_de_jefe;

                            nombrePersona = "Admin";

                            var basesDelJefe = responseListaBases.Data.Where(a => a.IdCobrador == 0);
                            foreach (var item in basesDelJefe)
                            {
                                ListaBases.Add(item);
                            }
                        }
                        else
                        {
                            IsVisibleBtnRegistrarCaja = true;
                            IsVisibleBotonesMovimientos = false;
                            IsVisibleLabelHistorial = false;
                            IsVisibleBtnEliminarBase = false;
                        }
                    }
                }
                else
                {
                    // Roles other than boss and supervisor get a read-only view of their own list:
                    // title, picker, top grid and delete button are hidden.
                    IsVisibleTituloPrincipal = false;
                    IsVisibleCobradores = false;
                    IsVisibleGridSuperior = false;
                    IsVisibleBtnEliminarBase = false;
                    TextoLabelHistorial = AppResources.Historial_cierres_de_caja;

                    // The collector id stored at login; -1 is used when the preference is missing.
                    var idCobrador = Preferences.Get("PreIdCobradorLogueado", -1);
                    var respuesta = new BaseModel();

                    var responseListaBaseCobrador = await _baseService.ObtenerBasesPorIdCobrador(idCobrador);

                    if (responseListaBaseCobrador.Success)
                    {
                        foreach (var item in responseListaBaseCobrador.Data)
                        {
                            ListaBases.Add(item);
                        }

                        if (ListaBases.Count > 0)
                        {
                            var filtrarBases = responseListaBaseCobrador.Data.OrderBy(b => b.IdBase).First();
                        }
                    }
                    else
                    {
                        // A failed response is shown as "no closings yet"; ListaBases stays empty
                        // from the earlier clear.
                        await RxAlertHelper.ShowAlertAsync(AppResources.Información, AppResources.Aún_no_tienes_cierres_de_caja_registrados__Comunicate_con_tu_jefe_para_que_te_asigne_la_caja_inicial, RxAlertType.Success);
                    }
                }
            }

            catch (Exception ex)
            {

                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }

        }
        finally
        {
            // Resets the busy flag and clears the inputs even after an error or an early return.
            IsBusy = false;
            await LimpiarValores(); 
        }
    }


    /// <summary>
    /// Asks for confirmation, deletes the base in _ultimoCierreDeCaja, reports it and reloads, and
    /// the reload picks the next first item as the new _ultimoCierreDeCaja. Supervisors are stopped
    /// first.
    /// </summary>
    [RelayCommand]
    async Task EliminarUltimoCierreDeCaja()
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_, AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, RxAlertType.Success);
            return;
        }

        try
        {
            var mensaje = string.Empty;

            // TipoBase is compared exactly with "INICIAL", which chooses between the initial-box
            // wording and the last-closing wording.
            if (_ultimoCierreDeCaja.TipoBase.Equals("INICIAL"))
            {
                mensaje = AppResources.Realmente_deseas_eliminar_la_caja_inicial_de + " ";
            }
            else
            {
                mensaje = AppResources.Realmente_deseas_eliminar_el_último_cierre_de_caja_de + " ";
            }

            // DisplayAlertAsync returns true when the first button (Si) is pressed and false for
            // No.
            var respuesta = await Shell.Current.DisplayAlertAsync(
            AppResources.Confirmación,
            mensaje + nombrePersona + "?",
            AppResources.Si,
            AppResources.No);

            if (!respuesta)
            {
                return;
            }

            // Only an exception here stops the success alert below; the catch then shows the error
            // and no reload happens.
            await _baseService.EliminarBase(_ultimoCierreDeCaja);

            var alert = string.Empty;

            if (_ultimoCierreDeCaja.TipoBase.Equals("INICIAL"))
            {
                alert = $"{AppResources.La_caja_inicial_de} {nombrePersona} {AppResources.se_eliminó_correctamente}";
            }
            else
            {
                alert = $"{AppResources.Eliminar_último_cierre_de_caja_de} {nombrePersona} {AppResources.se_eliminó_correctamente}";
            }

            await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación, alert, RxAlertType.Success);

            // Clearing before the reload means the deleted base is not visible while the new
            // request runs.
            ListaBases.Clear();
            Valor = string.Empty;
            Nota = string.Empty;

            await ObtenerCierresDeCaja();
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }


    /// <summary>
    /// Records an "ENTRADA" money movement for the boss's own box or the selected collector, then
    /// shows the service's message and opens the movement history. It refuses when the person's
    /// latest base is a closing dated today or later.
    /// </summary>
    [RelayCommand]
    async Task RegistrarEntradaDeCaja()
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_, AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, RxAlertType.Success);
            return;
        }

        try
        {
            // Stays 0 for the boss's own box; set only when a collector with a non-zero id is
            // selected.
            int _idCobrador = 0;

            if (string.IsNullOrEmpty(Valor))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_ingresar_el_valor_para_registrar_la_entrada_de_dinero_en_la_caja_de + " " + nombrePersona, RxAlertType.Success);
                return;
            }

            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                var codUser = Preferences.Get("PreCodUsuarioLogueado", "");

                BaseResponse<BaseModel> responseBase;
                // With the picker visible the selection decides whose latest base is checked; with
                // it hidden the boss's own latest base is used.
                if (IsVisibleCobradores)
                {
                    if (CobradorSeleccionado == null)
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_seleccionar_una_persona_de_la_lista, RxAlertType.Success);
                        return;
                    }

                    if (CobradorSeleccionado.IdCobrador == 0)
                    {
                        responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
                    }
                    else
                    {
                        _idCobrador = CobradorSeleccionado.IdCobrador;
                        responseBase = await _baseService.ObtenerUltimaBasePorIdCobrador(_idCobrador);
                    }
                }
                else
                {
                    responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);

                }

                // Example: a latest "CIERRE" base dated today blocks the movement, one dated
                // yesterday allows it, and an "INICIAL" base or no base at all (Data null) also
                // allows it.
                if (responseBase.Data != null)
                {
                    if (responseBase.Data.TipoBase == "CIERRE")
                    {
                        if (responseBase.Data.FechaBase.Date >= DateTime.Today)
                        {

                            await RxAlertHelper.ShowAlertAsync(AppResources.Información, AppResources.mensaje_validacion_movimientos_caja, RxAlertType.Success);
                            return;
                        }
                    }
                }

                // The movement takes the date chosen in Fecha, while the closing check above
                // compares with DateTime.Today, so the two dates can differ.
                var movimiento = new MovimientoCajaModel()
                {
                    Fecha = Fecha.Date,
                    Valor = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                    Tipo = "ENTRADA",
                    Nota = Nota,
                    CodigoUsuarioCreador = codUser,
                    IdCobrador = _idCobrador,
                };

                var response = await _movimientoCajaService.CrearMovimientoCaja(movimiento);
                // The service's message is put into the alert text.
                await RxAlertHelper.ShowAlertAsync(AppResources.Registrar_entrada_de_dinero, response.Message + "\n\n" + AppResources.Puedes_ver_este_valor_reflejado, RxAlertType.Success);
                Valor = string.Empty;
                Nota = string.Empty;
                // The navigation command checks the role again; supervisors have already returned
                // above, so it goes on to the history page here.
                await IrAHistorialDeMovimientos();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Same flow as RegistrarEntradaDeCaja, including the closing check, but with Tipo "SALIDA";
    /// the amount is converted the same way and only Tipo and the alert texts differ.
    /// </summary>
    [RelayCommand]
    async Task RegistrarSalidaDeCaja()
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_, AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, RxAlertType.Success);
            return;
        }

        try
        {
            int _idCobrador = 0;

            if (string.IsNullOrEmpty(Valor))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_ingresar_el_valor_para_registrar_la_salida_de_dinero_de_la_caja_de + " " + nombrePersona, RxAlertType.Success);
                return;
            }

            if (Preferences.Get("PreRolLogueado", "") == "Jefe" || Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                var codUser = Preferences.Get("PreCodUsuarioLogueado", "");

                BaseResponse<BaseModel> responseBase;

                if (IsVisibleCobradores)
                {
                    if (CobradorSeleccionado == null)
                    {
                        await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, AppResources.Debes_seleccionar_una_persona_de_la_lista, RxAlertType.Success);
                        return;
                    }

                    if (CobradorSeleccionado.IdCobrador == 0)
                    {
                        responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
                    }
                    else
                    {
                        _idCobrador = CobradorSeleccionado.IdCobrador;
                        responseBase = await _baseService.ObtenerUltimaBasePorIdCobrador(_idCobrador);
                    }
                }
                else
                {
                    responseBase = await _baseService.ObtenerUltimaBasePorCodigoUsuarioCreador(codUser);
                }

                // Same rule as for entries: only a "CIERRE" base dated today or later blocks the
                // exit.
                if (responseBase.Data != null)
                {
                    if (responseBase.Data.TipoBase == "CIERRE")
                    {
                        if (responseBase.Data.FechaBase.Date >= DateTime.Today)
                        {
                            await RxAlertHelper.ShowAlertAsync(AppResources.Información, AppResources.mensaje_validacion_movimientos_caja, RxAlertType.Success);
                            return;
                        }
                    }
                }

                var movimiento = new MovimientoCajaModel()
                {
                    Fecha = Fecha.Date,
                    Valor = Convert.ToDecimal(Valor.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                    Tipo = "SALIDA",
                    Nota = Nota,
                    CodigoUsuarioCreador = codUser,
                    IdCobrador = _idCobrador
                };

                var response = await _movimientoCajaService.CrearMovimientoCaja(movimiento);
                await RxAlertHelper.ShowAlertAsync(AppResources.Registrar_salida_de_dinero, response.Message + "\n\n" + AppResources.Puedes_ver_este_valor_reflejado, RxAlertType.Success);
                Valor = string.Empty;
                Nota = string.Empty;
                await IrAHistorialDeMovimientos();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    /// <summary>
    /// Opens the movement history page, using the view class name as the Shell route, with
    /// animation. Supervisors get a restricted-access alert instead.
    /// </summary>
    [RelayCommand]
    async Task IrAHistorialDeMovimientos()
    {
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(AppResources.Acceso_Restringido_, AppResources.No_tienes_permiso_para_usar_esta_funcionalidad, RxAlertType.Success);
            return;
        }

        await Shell.Current.GoToAsync(nameof(JALRONO.Views.ListaMovimientosCajaView), true);
    }

    /// <summary>
    /// Loads collectors belonging to the boss whose code is the logged-in user's code. A
    /// supervisor's list is then limited to the collectors on their assigned routes, while a boss
    /// gets an extra "Administrador" entry with id 0 first. After a successful fetch the picker is
    /// shown and the value, note, history and delete controls are hidden until a person is picked.
    /// </summary>
    private async Task ObtenerCobradores()
    {
        var codigoUsuarioJefe = Preferences.Get("PreCodUsuarioLogueado", "");

        var result = await _cobradorService.ObtenerCobradoresPorCodigoJefe(codigoUsuarioJefe);
        if (result.Success)
        {
            if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
            {
                // Example: if the routes give ids 5 and 8 and the service returns collectors 3, 5
                // and 8, only 5 and 8 are added, and no "Administrador" entry appears for a
                // supervisor.
                var idsCobradoresDelSupervisor = await ObtenerIdsCobradoresAsignados();

                foreach (var item in result.Data.Where(c => idsCobradoresDelSupervisor.Contains(c.IdCobrador)))
                {
                    ListaCobradores.Add(item);
                }
            }
            else
            {
                // The id 0 entry stands for the boss's own box; the ?? "" gives an empty name if
                // the resource lookup returns null.
                ListaCobradores.Add(new CobradorModel { NombreCobrador = AppResources.Administrador ?? "", IdCobrador = 0 });

                foreach (var item in result.Data)
                {
                    ListaCobradores.Add(item);
                }
            }
            // These flags change only when the fetch succeeds; on failure the list stays empty and
            // ObtenerCierresDeCaja falls back to the boss's own-box mode.
            IsVisibleCobradores = true;
            IsVisibleValor = false;
            IsVisibleNota = false;
            IsVisibleLabelHistorial = false;
            IsVisibleBtnEliminarBase = false;
        }
    }


    /// <summary>
    /// Returns the distinct positive collector ids from the routes assigned to the logged-in
    /// supervisor, or an empty list when the route request fails or returns no data.
    /// </summary>
    private async Task<List<int>> ObtenerIdsCobradoresAsignados()
    {
        //Este método solo funciona cuando se ejecuta el rol supervisor.
        var idUsuarioRol = Preferences.Get("PreIdUsuario", 0);

        // The supervisor's user id comes from the "PreIdUsuario" preference, with 0 when it is
        // missing.
        var responseRutas = await _rutaService.ObtenerRutasPorIdSupervisor(idUsuarioRol);

        if (!responseRutas.Success || responseRutas.Data == null)
            return new List<int>();


        // Obtenemos lista de ids de los cobradores en la lista de rutas que están asignados al Supervisor.
        // Routes without a collector (id 0) are skipped and repeats removed, so routes with
        // collector ids 5, 5, 0 and 8 give the list 5 and 8.
        return responseRutas.Data
            .Where(r => r.IdCobrador > 0)
            .Select(r => r.IdCobrador)
            .Distinct()
            .ToList();
    }

}
