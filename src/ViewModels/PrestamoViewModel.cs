/*
 * View model for the credit form. It creates a new credit for the client passed in through Shell
 * navigation, or edits the credit passed in with it. ComandoInicial fills the option lists and
 * applies role limits from Preferences. For a new credit it checks whether date exceptions are
 * available; for an existing one it loads the fields with CargarCampos and then the server's
 * holidays, exceptions and scheduled dates. The generated change handlers rebuild the summary and
 * installment plan after each edit, and for new credits they debounce a holiday lookup over the
 * schedule's range. Saving validates the form, computes the totals, persists the credit, then
 * writes its payment dates and due date. Quotes can be printed over Bluetooth or shared as a PDF.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(Cliente), "miCliente")]
[QueryProperty(nameof(Prestamo), "miPrestamo")]
public partial class PrestamoViewModel : BaseViewModel
{
    /// <summary>
    /// The selected picker item and the TipoCobroSeleccionado string are kept paired. This
    /// property's handler copies Valor into the string, and the string's handler looks the matching
    /// item back up.
    /// </summary>
    [ObservableProperty]
    OpcionTipoCobroModel tipoCobroOpcionSeleccionada;

    /// <summary>
    /// Both come from the Shell query keys "miCliente" and "miPrestamo". A null Prestamo means a
    /// new credit is being created, and most methods branch on that.
    /// </summary>
    [ObservableProperty] ClienteModel cliente;
    [ObservableProperty] PrestamoModel prestamo;
    /// <summary>
    /// Both dates start at today. When the charge type changes, FechaPrimerCobro is suggested from
    /// FechaRegistro unless the user has already edited it.
    /// </summary>
    [ObservableProperty] DateTime fechaRegistro = DateTime.Today;
    [ObservableProperty] DateTime fechaPrimerCobro = DateTime.Today;
    /// <summary>
    /// The numeric text fields are parsed after swapping commas for dots, using the invariant
    /// culture, so "1500,5" and "1500.5" both read as 1500.5.
    /// </summary>
    [ObservableProperty] string valor;
    [ObservableProperty] string interes;
    [ObservableProperty] string tipoCobroSeleccionado;
    [ObservableProperty] string etiquetaInteres = AppResources.Interés;
    [ObservableProperty] string cantidadCuotas;
    [ObservableProperty] string productoServicio;
    [ObservableProperty] string valorSeguro;
    /// <summary>
    /// ComandoInicial turns these off for the Cobrador role.
    /// </summary>
    [ObservableProperty] bool isEnabledFecha = true;
    [ObservableProperty] bool isEnabledFechaPrimerCobro = true;
    [ObservableProperty] bool isEnabledInteres = true;

    public ObservableCollection<OpcionTipoCobroModel> ListaOpcionesTipoCobro { get; } = new();
    public ObservableCollection<OpcionModalidadInteresModel> ListaModalidadesInteres { get; } = new();
    /// <summary>
    /// Set only by CalcularValoresModalidadPagoACuotas just before saving. Later code reads them to
    /// fill the credit's cuota, total and balance.
    /// </summary>
    decimal totalAPagar;
    decimal cuota;
    private readonly ClienteService _clienteService;
    private readonly PrestamoService _prestamoService;
    private readonly PagoService _pagoService;
    private readonly ConfigInicialService _configInicialService;
    private readonly FechasPagoService _fechasPagoService;
    /// <summary>
    /// Response holder that consultaYActualizarFechaVencimientoPrestamo resets and then polls until
    /// it succeeds.
    /// </summary>
    BaseResponse<FechasPagoModel> rptFechasP = new BaseResponse<FechasPagoModel>();
    /// <summary>
    /// The credit just created, with the id the server assigned. CrearFechasDePago and the due-date
    /// steps after creation read it.
    /// </summary>
    PrestamoModel? ultimoPrestamo;
    DateTime fechaVencimientoCalculadaLocal; // fallback si el server aún no devuelve el cronograma

    [ObservableProperty]
    OpcionModalidadInteresModel modalidadInteresOpcionSeleccionada;

    /// <summary>
    /// Set the first time the interest-mode picker changes outside CargarCampos, and reset by
    /// ComandoInicial. It lets ModalidadInteresEfectiva return the picked mode for older credits
    /// that have no stored mode.
    /// </summary>
    bool _modalidadInteresTocadaPorUsuario;

    /// <summary>
    /// Stored values of the two interest modes. FactorInteresPorModalidad and CargarCampos compare
    /// against them.
    /// </summary>
    internal const string ModalidadInteresTotal = "total";
    internal const string ModalidadInteresMensual = "mensual";

    /// <summary>
    /// Null while no interest-mode option is selected.
    /// </summary>
    string ModalidadInteresSeleccionada => ModalidadInteresOpcionSeleccionada?.Valor;

    // Para un crédito existente sin modalidad guardada, deja el campo sin valor mientras
    // el usuario no toque el selector.
    string ModalidadInteresEfectiva
        => (Prestamo == null || Prestamo.ModalidadInteres != null || _modalidadInteresTocadaPorUsuario)
                ? ModalidadInteresSeleccionada
                : null;

    /// <summary>
    /// True only when an existing credit is being edited.
    /// </summary>
    [ObservableProperty]
    bool isVisibleBtnEliminar;

    /// <summary>
    /// Last date of the server's schedule, as parsed by
    /// consultaYActualizarFechaVencimientoPrestamo.
    /// </summary>
    DateTime _fechaVencimiento;

    /// <summary>
    /// Preference keys. When no value is stored, Saturdays default to not omitted, Sundays to
    /// omitted, holidays to not omitted, and the interest mode to "total".
    /// </summary>
    const string PreOmitirSabadosCreditoDiario = "PreOmitirSabadosCreditoDiario";
    const string PreOmitirDomingosCreditoDiario = "PreOmitirDomingosCreditoDiario";
    const string PreOmitirFestivosCreditoDiario = "PreOmitirFestivosCreditoDiario";
    const string PreModalidadInteresCreditoNuevo = "PreModalidadInteresCreditoNuevo";

    /// <summary>
    /// The holiday flag the server last reported for the existing credit. ActualizarOmitirFestivos
    /// writes the preference only when the new toggle value differs from it.
    /// </summary>
    bool _omitirFestivosGuardadoDelCredito;

    /// <summary>
    /// Changing either flag saves it to Preferences and refreshes the summary and holiday data
    /// through its handler.
    /// </summary>
    [ObservableProperty]
    bool omitirSabados;

    [ObservableProperty]
    bool omitirDomingos;

    //Variable para ocultar y/o mostrar las opciones de omitir sabados y/o domingos segun el tipo de cobro
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarExcepcionesFechaPago))]
    bool isVisibleOpcionesCobroDiario;

    /// <summary>
    /// For a new credit this reflects the account-availability lookup. For an existing credit it
    /// reflects whether the last holiday and exception fetch succeeded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarExcepcionesFechaPago))]
    bool excepcionesFechaPagoDisponibles;

    /// <summary>
    /// Both conditions must hold. After a new credit is saved, this decides whether its holiday and
    /// exception choices are sent to the server.
    /// </summary>
    public bool MostrarExcepcionesFechaPago => ExcepcionesFechaPagoDisponibles && IsVisibleOpcionesCobroDiario;

    // Régimen de sábados/domingos con el que se hizo la última consulta al server.
    bool _omitirSabadosDelFetch;
    bool _omitirDomingosDelFetch;

    /// <summary>
    /// Has no change handler. The view's toggle goes through ActualizarOmitirFestivos, which either
    /// recomputes locally or saves to the server.
    /// </summary>
    [ObservableProperty]
    bool omitirFestivos;

    /// <summary>
    /// Always replaced with a new collection instead of being edited in place, so bindings pick up
    /// each reload as a whole.
    /// </summary>
    [ObservableProperty]
    ObservableCollection<FestivoDelCreditoModel> festivosDelCredito = new();

    /// <summary>
    /// Server schedule for an existing credit. It is only trusted while OmitirSabados and
    /// OmitirDomingos still match _omitirSabadosDelFetch and _omitirDomingosDelFetch; otherwise
    /// callers regenerate dates locally.
    /// </summary>
    List<DateTime> _fechasProgramadas = new List<DateTime>();
    /// <summary>
    /// Holiday dates found for a new credit's range. ActualizarResumenCredito excludes them from
    /// the preview when OmitirFestivos is on.
    /// </summary>
    List<DateTime> _festivosEnRangoCreditoNuevo = new List<DateTime>();

    /// <summary>
    /// For a new credit these point exceptions exist only on the device until it is created. For an
    /// existing credit they are loaded from the server.
    /// </summary>
    [ObservableProperty]
    ObservableCollection<DateTime> excepcionesGuardadas = new();

    /// <summary>
    /// True only after ActualizarResumenCredito finishes with valid input. Printing and sharing
    /// refuse to run while it is false.
    /// </summary>
    [ObservableProperty]
    bool isVisibleResumenCredito;

    /// <summary>
    /// The summary strings are currency-formatted in the current culture. They go back to "$ 0" or
    /// empty whenever the form input is invalid.
    /// </summary>
    [ObservableProperty]
    string totalAPagarResumen = "$ 0";

    [ObservableProperty]
    string valorCuotaResumen = "$ 0";

    [ObservableProperty]
    string montoResumen = "$ 0";

    [ObservableProperty]
    string tasaResumen = "";

    [ObservableProperty]
    string cuotasResumen = "";

    [ObservableProperty]
    string totalInteresesResumen = "$ 0";

    [ObservableProperty]
    string fechasResumen = "";

    // Número del crédito: solo visible al actualizar un crédito existente.
    [ObservableProperty]
    string numeroCreditoResumen = "";

    [ObservableProperty]
    bool isVisibleNumeroCreditoResumen;

    /// <summary>
    /// Bound list. It is only filled from _planDeCuotasCalculado while the panel is expanded.
    /// </summary>
    [ObservableProperty]
    ObservableCollection<CuotaPlanItemModel> planDeCuotas = new();

    /// <summary>
    /// Nearly every edit sets this to false, so the visible list is cleared instead of showing an
    /// outdated plan.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoTogglePlanCuotas))]
    bool isExpandedPlanCuotas;

    public string TextoTogglePlanCuotas => IsExpandedPlanCuotas
        ? AppResources.Ocultar_plan_de_pagos
        : AppResources.Ver_plan_de_pagos;

    // Plan completo calculado; solo se materializa en PlanDeCuotas cuando el panel está expandido.
    List<CuotaPlanItemModel> _planDeCuotasCalculado = new();

    /// <summary>
    /// Token source of the most recent debounced holiday lookup. Each new lookup cancels the one
    /// before it.
    /// </summary>
    CancellationTokenSource _festivosDebounceCts;
    /// <summary>
    /// True while CargarCampos fills properties. The change handlers then do not treat those
    /// assignments as user edits or suggest a first charge date.
    /// </summary>
    bool _cargandoCampos;
    /// <summary>
    /// Once true, changing the charge type no longer moves FechaPrimerCobro. It also decides
    /// whether an existing credit is saved with a null first charge date.
    /// </summary>
    bool _fechaPrimerCobroEditadaManualmente;
    /// <summary>
    /// Marks the automatic date suggestion so OnFechaPrimerCobroChanged does not count it as a
    /// manual edit.
    /// </summary>
    bool _actualizandoFechaPrimerCobroAutomaticamente;


    /// <summary>
    /// The services are injected and only stored here; each server call goes through one of them.
    /// </summary>
    public PrestamoViewModel(ClienteService clienteService, PrestamoService prestamoService, PagoService pagoService, ConfigInicialService configInicialService, FechasPagoService fechasPagoService)
    {
        _clienteService = clienteService;
        _prestamoService = prestamoService;
        _pagoService = pagoService;
        _configInicialService = configInicialService;
        _fechasPagoService = fechasPagoService;
    }

    /// <summary>
    /// Runs when the form opens. The flags must be reset first, and both option lists must be
    /// filled before CargarCampos, because it looks up the interest mode in
    /// ListaModalidadesInteres.
    /// </summary>
    [RelayCommand]
    async Task ComandoInicial()
    {
        _fechaPrimerCobroEditadaManualmente = false;
        _modalidadInteresTocadaPorUsuario = false;

        // A Cobrador cannot change the registration date. If a fixed percentage is stored for
        // them, the interest field is filled with it and locked.
        if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
        {
            IsEnabledFecha = false;

            string val = Preferences.Get("PrePorcentajeInteres", "");

            if (!string.IsNullOrEmpty(val))
            {
                IsEnabledInteres = false;
                Interes = val;
            }
        }

        // Valor is the key compared in the rest of the code, such as "Cobro diario" and "Cobro
        // mensual". Texto is only the localized label.
        ListaOpcionesTipoCobro.Add(new OpcionTipoCobroModel { Valor = "Cobro diario", Texto = AppResources.Cobro_diario });
        ListaOpcionesTipoCobro.Add(new OpcionTipoCobroModel { Valor = "Cobro semanal", Texto = AppResources.Cobro_semanal });
        ListaOpcionesTipoCobro.Add(new OpcionTipoCobroModel { Valor = "Cobro quincenal", Texto = AppResources.Cobro_quincenal });
        ListaOpcionesTipoCobro.Add(new OpcionTipoCobroModel { Valor = "Cobro mensual", Texto = AppResources.Cobro_mensual });

        ListaModalidadesInteres.Add(new OpcionModalidadInteresModel
        {
            Valor = ModalidadInteresTotal,
            Texto = AppResources.Interés_total,
            DescripcionNegrita = AppResources.ModalidadInteresTotalDescripcionNegrita,
            DescripcionSufijo = AppResources.ModalidadInteresTotalDescripcionSufijo
        });
        ListaModalidadesInteres.Add(new OpcionModalidadInteresModel
        {
            Valor = ModalidadInteresMensual,
            Texto = AppResources.Interés_mensual,
            DescripcionNegrita = AppResources.ModalidadInteresMensualDescripcionNegrita,
            DescripcionSufijo = AppResources.ModalidadInteresMensualDescripcionSufijo
        });

        // The handlers of these properties run only when the stored value differs from the current
        // one. When they do run, they save it back and refresh the summary and holiday data.
        CargarOpcionesCobroDiarioDesdePreferencias();

        // For a new credit no charge type is chosen yet, so the daily-charge options start hidden.
        ValidarOpcionesCobroDiario();

        if (Prestamo == null)
        {
            Title = AppResources.Nuevo_Crédito ?? "";
            TextoBoton = AppResources.Guardar ?? "";
            IsVisibleBtnEliminar = false;

            // Crédito nuevo: si aún no hay preference guardada usa "total" como valor por
            // defecto.
            string valorPorDefecto = Preferences.Get(PreModalidadInteresCreditoNuevo, ModalidadInteresTotal);

            // Falls back to the first option ("total") when the stored value matches neither mode.
            ModalidadInteresOpcionSeleccionada = ListaModalidadesInteres.FirstOrDefault(o => o.Valor == valorPorDefecto)
                ?? ListaModalidadesInteres[0];
            await CargarDisponibilidadExcepcionesParaCreditoNuevo();
        }
        else
        {
            Title = AppResources.Actualizar_crédito ?? "";
            TextoBoton = AppResources.Guardar_cambios ?? "";
            IsVisibleBtnEliminar = true;

            // The fields must be loaded first, because the summary rebuilt at the end of the fetch
            // compares them with the stored credit to decide whether the server schedule still
            // applies.
            CargarCampos();

            await CargarDatosExcepcionesFechaPago();
        }
    }

    // Crédito nuevo: consulta si la cuenta tiene disponibles las excepciones de fecha de pago.
    async Task CargarDisponibilidadExcepcionesParaCreditoNuevo()
    {
        try
        {
            // Account code: the logged-in user's own code for the Jefe role, otherwise the stored
            // boss code. The same rule appears wherever a creator code is needed.
            string codigoJefe = Preferences.Get("PreRolLogueado", "") == "Jefe"
                ? Preferences.Get("PreCodUsuarioLogueado", "")
                : Preferences.Get("PreCodigoJefe", "");

            var respuestaMigra = await _fechasPagoService.ObtenerCuentaMigrada(codigoJefe);

            // Available only when the call succeeds and returns data flagged Disponible. Any
            // exception makes it false.
            ExcepcionesFechaPagoDisponibles = respuestaMigra != null
                && respuestaMigra.Success
                && respuestaMigra.Data != null
                && respuestaMigra.Data.Disponible;
        }
        catch
        {
            ExcepcionesFechaPagoDisponibles = false;
        }

        // For a new credit, the holiday toggle starts from the last value saved on this device.
        OmitirFestivos = Preferences.Get(PreOmitirFestivosCreditoDiario, false);

        // Clears holidays and exceptions left from an earlier use of this view model.
        FestivosDelCredito = new ObservableCollection<FestivoDelCreditoModel>();
        ExcepcionesGuardadas = new ObservableCollection<DateTime>();

        if (ExcepcionesFechaPagoDisponibles)
        {
            string codigoUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Jefe"
                ? Preferences.Get("PreCodUsuarioLogueado", "")
                : Preferences.Get("PreCodigoJefe", "");

            // Not awaited; the form continues while the report runs in the background.
            _ = ReportarPaisDelDispositivo(codigoUsuarioCreador);
        }
    }

    // Reporta el país detectado del dispositivo, para el cobrador o para la cuenta.
    // Se llama sin esperar el resultado.
    async Task ReportarPaisDelDispositivo(string codigoUsuarioCreador)
    {
        try
        {
            string countryCode = DeviceCountryHelper.GetCountryCode();

            // A Cobrador is reported by their stored id, which is 0 when absent. Other roles are
            // reported by the account code. Any exception is swallowed.
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
            {
                int idCobradorLogueado = Preferences.Get("PreIdCobradorLogueado", 0);
                await _fechasPagoService.ActualizarPaisCobrador(idCobradorLogueado, countryCode);
                return;
            }

            // Rol Jefe o Supervisor: se reporta a nivel de cuenta
            await _fechasPagoService.ActualizarPaisCuenta(codigoUsuarioCreador, countryCode);
        }
        catch
        {
            // Reporte silencioso, nunca interrumpe el flujo principal
        }
    }

    [RelayCommand]
    async Task CargarDatosExcepcionesFechaPago()
    {
        // Expects Prestamo to be set, since both requests use its IdPrestamo.
        try
        {
            // The current Saturday and Sunday choices are sent along, so the scheduled dates
            // returned follow that regime.
            var respuestaInfo =
            await _fechasPagoService.ObtenerFestivosDelCredito(Prestamo.IdPrestamo, OmitirSabados, OmitirDomingos);
            var respuestaExcepciones =
                    await _fechasPagoService.ObtenerExcepcionesFechaPago(Prestamo.IdPrestamo);

            // The holiday data and the exceptions are treated as one result: if either request
            // fails, both are discarded.
            bool infoOk = respuestaInfo != null && respuestaInfo.Success && respuestaInfo.Data != null
                && respuestaExcepciones != null && respuestaExcepciones.Success;

            FestivosDelCredito = infoOk
                ? new ObservableCollection<FestivoDelCreditoModel>(respuestaInfo.Data.Festivos)
                : new ObservableCollection<FestivoDelCreditoModel>();

            _fechasProgramadas = infoOk
                ? new List<DateTime>(respuestaInfo.Data.FechasProgramadas)
                : new List<DateTime>();

            // Records the regime this fetch used. Later code can then tell whether
            // _fechasProgramadas still matches the form.
            _omitirSabadosDelFetch = OmitirSabados;
            _omitirDomingosDelFetch = OmitirDomingos;

            ExcepcionesGuardadas = infoOk && respuestaExcepciones.Data != null
                ? new ObservableCollection<DateTime>(respuestaExcepciones.Data.Select(e => e.Fecha))
                : new ObservableCollection<DateTime>();
            // The toggle follows the server's stored value, and is false when the fetch fails.
            _omitirFestivosGuardadoDelCredito = infoOk && respuestaInfo.Data.OmitirFestivos;
            OmitirFestivos = _omitirFestivosGuardadoDelCredito;
            ExcepcionesFechaPagoDisponibles = infoOk;

            if (infoOk)
                _ = ReportarPaisDelDispositivo(Prestamo.CodigoUsuarioCreador);

            // The schedule may have changed, so the summary is rebuilt from the new data.
            ActualizarResumenCredito();
        }
        catch (Exception)
        {
            // On an exception all server-derived lists are emptied. The regime markers keep their
            // previous values.
            FestivosDelCredito = new ObservableCollection<FestivoDelCreditoModel>();
            _fechasProgramadas = new List<DateTime>();
            ExcepcionesGuardadas = new ObservableCollection<DateTime>();
            ExcepcionesFechaPagoDisponibles = false;
            ActualizarResumenCredito();
        }
    }

    // Al cambiar el toggle de festivos: en crédito nuevo recalcula los festivos en rango;
    // en crédito existente guarda el cambio en el server y recarga el cronograma.
    public async Task ActualizarOmitirFestivos(bool nuevoValor)
    {
        IsExpandedPlanCuotas = false;

        // New credit: nothing is written to the server. The choice is remembered and the holidays
        // in range are recomputed.
        if (Prestamo == null)
        {
            OmitirFestivos = nuevoValor;
            Preferences.Set(PreOmitirFestivosCreditoDiario, nuevoValor);
            await CargarFestivosEnRangoParaCreditoNuevo();
            return;
        }

        // This preference seeds future new credits. It is written only when the toggle moves away
        // from the credit's stored value.
        if (nuevoValor != _omitirFestivosGuardadoDelCredito)
        {
            Preferences.Set(PreOmitirFestivosCreditoDiario, nuevoValor);
        }

        try
        {
            DialogService.ShowLoading("Actualizando, un momento por favor..");

            // The server applies the new holiday setting with the current Saturday and Sunday
            // regime.
            var resultado = await _fechasPagoService.ActualizarOmitirFestivosCredito(
                Prestamo.IdPrestamo, nuevoValor, OmitirSabados, OmitirDomingos);

            if (resultado == null || !resultado.Success)
            {
                // Shows the server's message when there is one, otherwise a generic error text.
                await Shell.Current.DisplayAlertAsync(
                    AppResources.No_se_pudo_actualizar ?? "",
                    resultado?.Message ?? AppResources.Error_desconocido ?? "",
                    AppResources.Aceptar ?? "");
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Reloads from the server whether or not the update succeeded. The toggle then shows
            // the value the server actually holds.
            await CargarDatosExcepcionesFechaPago();
            ActualizarResumenCredito();
            DialogService.HideLoading();
        }
    }

    /// <summary>
    /// Waits 600 ms and gives up if a newer call arrives in that window. For example, typing "12"
    /// in the cuotas field queries only once, for 12. The same token is passed to the lookup, so an
    /// older request still in flight is dropped.
    /// </summary>
    async Task DebounceCargarFestivosEnRangoParaCreditoNuevo()
    {
        _festivosDebounceCts?.Cancel();
        var cts = new CancellationTokenSource();
        _festivosDebounceCts = cts;

        try
        {
            await Task.Delay(600, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await CargarFestivosEnRangoParaCreditoNuevo(cts.Token);
    }

    async Task CargarFestivosEnRangoParaCreditoNuevo(CancellationToken cancellationToken = default)
    {
        // Works only for a new daily credit with holidays omitted and a positive whole number of
        // cuotas. In every other case it clears the local holiday data and refreshes the summary.
        if (Prestamo != null || !OmitirFestivos
            || !string.Equals(TipoCobroSeleccionado, "Cobro diario", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(CantidadCuotas, out int cuotas) || cuotas <= 0)
        {
            // For an existing credit the server-loaded holiday list is kept; only the new-credit
            // list is cleared.
            if (Prestamo == null)
                FestivosDelCredito = new ObservableCollection<FestivoDelCreditoModel>();
            _festivosEnRangoCreditoNuevo = new List<DateTime>();
            ActualizarResumenCredito();
            return;
        }

        try
        {
            string codigoUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Jefe"
                ? Preferences.Get("PreCodUsuarioLogueado", "")
                : Preferences.Get("PreCodigoJefe", "");

            // A collector id is sent only for the Cobrador role; other roles send null.
            int? idCobrador = Preferences.Get("PreRolLogueado", "") == "Cobrador"
                ? Preferences.Get("PreIdCobradorLogueado", 0)
                : null;

            // Snapshot of the point exceptions, used in every pass below.
            var excepcionesPuntuales = ExcepcionesGuardadas.ToList();

            // Cronograma preliminar solo para conocer el fin del rango de búsqueda de festivos.
            var cronogramaPreliminar = GenerarFechasLocalPreview(
                FechaPrimerCobro.Date, TipoCobroSeleccionado, cuotas, OmitirSabados, OmitirDomingos, fechaInicioEsPrimeraCuota: true,
                fechasAExcluir: excepcionesPuntuales);
            // An empty preview falls back to the first charge date as the end of the range.
            DateTime fechaFin = cronogramaPreliminar.Count > 0
                ? cronogramaPreliminar[^1]
                : FechaPrimerCobro.Date;


            // Each response replaces the previous list instead of adding to it.
            var festivosAcumulados = new List<FestivoDelCreditoModel>();
            int intento = 0;

            // Amplía el rango hasta que el fin del cronograma deje de moverse.
            while (intento < 50)
            {
                // Repeats until the schedule's end stops moving, for at most 50 rounds. Each round
                // queries holidays from the first charge to fechaFin and rebuilds the schedule
                // without them. For example, if the preview ends on day 20 and a holiday falls on
                // day 15, the schedule now ends on day 21. The next query covers up to day 21; if
                // it finds no new holiday, the end stays at 21 and the loop stops.
                var festivosRespuesta = await _fechasPagoService.ObtenerFestivosEnRango(
                    FechaPrimerCobro.Date, fechaFin, codigoUsuarioCreador, idCobrador, cancellationToken);

                festivosAcumulados = festivosRespuesta != null && festivosRespuesta.Success && festivosRespuesta.Data != null
                    ? festivosRespuesta.Data.Festivos
                    : new List<FestivoDelCreditoModel>();

                var todasExcepciones = excepcionesPuntuales
                    .Concat(festivosAcumulados.Select(f => f.Fecha));

                var cronograma = GenerarFechasLocalPreview(
                    FechaPrimerCobro.Date, TipoCobroSeleccionado, cuotas, OmitirSabados, OmitirDomingos, fechaInicioEsPrimeraCuota: true,
                    fechasAExcluir: todasExcepciones);

                DateTime nuevaFechaFin = cronograma.Count > 0 ? cronograma[^1] : fechaFin;

                if (nuevaFechaFin == fechaFin)
                    break;

                fechaFin = nuevaFechaFin;
                intento++;
            }

            // Drops holidays after the final end date, so the list shown matches the schedule's
            // range.
            festivosAcumulados = festivosAcumulados
                .Where(f => f.Fecha <= fechaFin)
                .ToList();

            FestivosDelCredito = new ObservableCollection<FestivoDelCreditoModel>(festivosAcumulados);
            _festivosEnRangoCreditoNuevo = festivosAcumulados.Select(f => f.Fecha).ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer call: state and summary are left alone, because the newer call
            // will refresh them.
            return;
        }
        catch
        {
            // Any other failure clears the holiday data, so the preview does not skip any
            // holidays.
            FestivosDelCredito = new ObservableCollection<FestivoDelCreditoModel>();
            _festivosEnRangoCreditoNuevo = new List<DateTime>();
        }

        ActualizarResumenCredito();
    }

    // Abre el popup para marcar días puntuales en los que no se cobra.
    [RelayCommand]
    async Task AbrirPopupDiasEspecificos()
    {
        List<DateTime> fechasServer;

        // For a new credit the candidate dates are a plain local preview without exclusions. It
        // needs a charge type and a whole-number count of cuotas.
        if (Prestamo == null)
        {
            if (TipoCobroSeleccionado == null || string.IsNullOrEmpty(CantidadCuotas)
                || !int.TryParse(CantidadCuotas, out int cuotasCreacion))
            {
                await Shell.Current.DisplayAlertAsync(
                    AppResources.Faltan_datos ?? "",
                    AppResources.Elige_primero_el_tipo_de_cobro_y_la_cantidad_de_cuotas ?? "",
                    AppResources.Aceptar ?? "");
                return;
            }

            fechasServer = GenerarFechasLocalPreview(
                FechaPrimerCobro.Date, TipoCobroSeleccionado, cuotasCreacion,
                OmitirSabados, OmitirDomingos, fechaInicioEsPrimeraCuota: true);
        }
        else
        {
            // For an existing credit, the server schedule is reused while the Saturday and Sunday
            // choices match its fetch. Otherwise the dates are regenerated locally, skipping
            // holidays when they are omitted.
            bool regimenActualIgualAlDelFetch =
                OmitirSabados == _omitirSabadosDelFetch && OmitirDomingos == _omitirDomingosDelFetch;

            // Falls back to the stored count when the field does not parse as a whole number.
            int cuotasActuales = int.TryParse(CantidadCuotas, out int c) ? c : Prestamo.CantidadCuotasPrestamo;

            fechasServer = regimenActualIgualAlDelFetch
                ? _fechasProgramadas
                : GenerarFechasLocalPreview(FechaPrimerCobro.Date, TipoCobroSeleccionado, cuotasActuales, OmitirSabados, OmitirDomingos,
                    fechaInicioEsPrimeraCuota: true, fechasAExcluir: (OmitirFestivos && FestivosDelCredito.Count > 0) ? FestivosDelCredito.Select(f => f.Fecha) : null);
        }

        // Adds the saved exceptions to the candidate dates. Exceptions that are no longer in the
        // schedule still appear, checked; Union drops duplicates.
        var popup = new Controls.ExcepcionesFechaPopup(fechasServer.Union(ExcepcionesGuardadas), ExcepcionesGuardadas)
        {
            StaysOpen = true
        };

        popup.Show();

        // A null result means the popup was dismissed without changes.
        var fechasDevueltas = await popup.TaskCompletionSource.Task;
        if (fechasDevueltas == null)
            return; // popup descartado, sin cambios

        IsExpandedPlanCuotas = false;

        // A new credit only replaces its local list; the server gets these dates after the credit
        // is created.
        if (Prestamo == null)
        {
            // Crédito nuevo: las excepciones se guardan localmente hasta crear el crédito
            ExcepcionesGuardadas = new ObservableCollection<DateTime>(fechasDevueltas);
            ActualizarResumenCredito();
            return;
        }

        // Crédito existente: agrega las fechas nuevas y quita las que se desmarcaron.
        var estadoAnterior = new HashSet<DateTime>(ExcepcionesGuardadas);
        // The difference in each direction drives the server calls. For example, old {5, 6} and
        // new {6, 7} give aAgregar {7} and aQuitar {5}.
        var estadoNuevo = new HashSet<DateTime>(fechasDevueltas);

        var aAgregar = estadoNuevo.Except(estadoAnterior).ToList();
        var aQuitar = estadoAnterior.Except(estadoNuevo).ToList();

        // Nothing changed: no loading indicator and no server call.
        if (aAgregar.Count == 0 && aQuitar.Count == 0)
            return;

        try
        {
            DialogService.ShowLoading("Guardando, un momento por favor..");

            if (aAgregar.Count > 0)
            {
                // All added dates go in one request, together with the current Saturday and Sunday
                // regime.
                var agregarPuntuales = await _fechasPagoService.AgregarExcepcionFechaPago(new ExcepcionFechaPagoModel
                {
                    IdPrestamo = Prestamo.IdPrestamo,
                    Fechas = aAgregar,
                    OmitirSabados = OmitirSabados,
                    OmitirDomingos = OmitirDomingos
                });

                if (agregarPuntuales == null || !agregarPuntuales.Success)
                {
                    await Shell.Current.DisplayAlertAsync(
                        AppResources.No_se_pudo_guardar ?? "",
                        agregarPuntuales?.Message ?? AppResources.Error_desconocido ?? "",
                        AppResources.Aceptar ?? "");
                }
            }

            // Removals are sent one date at a time, and their responses are not checked.
            foreach (var fecha in aQuitar)
            {
                await _fechasPagoService.QuitarExcepcionFechaPago(
                    Prestamo.IdPrestamo, fecha, OmitirSabados, OmitirDomingos);
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        finally
        {
            // Always reloads, so the list shows what the server really stored even after a partial
            // failure.
            await CargarDatosExcepcionesFechaPago();
            ActualizarResumenCredito();
            DialogService.HideLoading();
        }
    }

    // Muestra en solo lectura los días omitidos del crédito.
    [RelayCommand]
    void VerDiasOmitidos()
    {
        // Read-only view built from the current in-memory state; nothing is returned or saved.
        var popup = new Controls.DiasOmitidosPopup(OmitirSabados, OmitirDomingos, OmitirFestivos, FestivosDelCredito, ExcepcionesGuardadas)
        {
            StaysOpen = true
        };

        popup.Show();
    }

    [RelayCommand]
    async Task CrearActualizarPrestamo()
    {
        // Validation runs in order, and the first failing rule shows an alert and returns before
        // the loading indicator appears.
        try
        {
            //Validar que la fecha del primer cobro no sea menor a la fecha del crédito
            if (FechaPrimerCobro.Date < FechaRegistro.Date)
            {
                await RxAlertHelper.ShowAlertAsync(
                    AppResources.CampoRequerido ?? "",
                    AppResources.La_fecha_del_primer_pago_no_puede_ser_anterior_a_la_fecha_del_crédito ?? "",
                    RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(Valor))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_el_valor_del_crédito ?? "", RxAlertType.Success);
                return;
            }

            if (Convert.ToDecimal(Valor) <= 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.El_valor_del_crédito_debe_ser_mayor_a_cero ?? "", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(CantidadCuotas))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_la_cantidad_de_cuotas ?? "", RxAlertType.Success);
                return;
            }

            if (!int.TryParse(CantidadCuotas, out int c) || c <= 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.La_cantidad_de_cuotas_debe_ser_un_número_positivo ?? "", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(Interes))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_el_interés ?? "", RxAlertType.Success);
                return;
            }

            // Interest accepts either a comma or a dot. Negative values are rejected, and zero is
            // allowed.
            if (!decimal.TryParse(Interes.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal interesValidacion) || interesValidacion < 0)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.El_interés_no_puede_ser_negativo ?? "", RxAlertType.Success);
                return;
            }

            if (TipoCobroSeleccionado == null)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_seleccionar_un_tipo_de_cobro ?? "", RxAlertType.Success);
                return;
            }

            // For a Cobrador with a stored maximum, the credit value is compared against it as a
            // double after the same comma-to-dot swap.
            if (Preferences.Get("PreRolLogueado", "") == "Cobrador"
                   && !string.IsNullOrEmpty(Preferences.Get("PreValorMaximoPrestamo", ""))
                   && Convert.ToDouble(Valor.Replace(",", "."), CultureInfo.InvariantCulture) > Convert.ToDouble(Preferences.Get("PreValorMaximoPrestamo", "").Replace(",", "."), CultureInfo.InvariantCulture))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.El_valor_del_crédito_supera_el_máximo_permitido_por_tu_jefe_ ?? "", RxAlertType.Success);
                return;
            }

            DialogService.ShowLoading(AppResources.Un_momento_por_favor__ ?? "");

            // Fills totalAPagar and cuota from the validated fields; the saved credit reads both
            // below.
            CalcularValoresModalidadPagoACuotas();

            PrestamoModel prestamoParaGuardar = new PrestamoModel();

            // A new credit is sent with id 0. When editing, the client id comes from the stored
            // credit instead of Cliente.
            prestamoParaGuardar.IdPrestamo = Prestamo != null ? Prestamo.IdPrestamo : 0;
            prestamoParaGuardar.IdCliente = Prestamo != null ? Prestamo.IdCliente : Cliente.IdCliente;
            prestamoParaGuardar.ModalidadPrestamo = "Pago a cuotas";
            prestamoParaGuardar.FechaPrestamo = FechaRegistro.Date;
            // Saved as null only for an existing credit that had no first charge date, when the
            // user did not edit it and it still equals the registration date. That is the fallback
            // CargarCampos filled in, so it is not stored as a real date.
            prestamoParaGuardar.FechaPrimerCobro =
                (Prestamo != null && Prestamo.FechaPrimerCobro == null && !_fechaPrimerCobroEditadaManualmente
                    && FechaPrimerCobro.Date == FechaRegistro.Date)
                    ? (DateTime?)null
                    : FechaPrimerCobro.Date;
            // Can be null for an older credit whose mode the user never touched.
            prestamoParaGuardar.ModalidadInteres = ModalidadInteresEfectiva;
            if (Prestamo == null)
            {
                // Only a new credit updates the default interest mode used for the next new
                // credit.
                Preferences.Set(PreModalidadInteresCreditoNuevo, ModalidadInteresSeleccionada);
            }
            prestamoParaGuardar.ValorPrestamo = Convert.ToDecimal(Valor.Replace(",", "."), CultureInfo.InvariantCulture);
            prestamoParaGuardar.Interes = Convert.ToDecimal(Interes.Replace(",", "."), CultureInfo.InvariantCulture);
            prestamoParaGuardar.CantidadCuotasPrestamo = Convert.ToInt32(CantidadCuotas);
            // Only the installment is rounded to two decimals; the total is kept unrounded.
            prestamoParaGuardar.CuotaPrestamo = Math.Round(cuota, 2);
            prestamoParaGuardar.TotalPagarPrestamo = totalAPagar;
            prestamoParaGuardar.TipoCobro = TipoCobroSeleccionado;
            prestamoParaGuardar.CodigoUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Jefe"
                ? Preferences.Get("PreCodUsuarioLogueado", "")
                : Preferences.Get("PreCodigoJefe", "");
            // IdCobrador is 0 for the Jefe role, otherwise the stored collector id.
            prestamoParaGuardar.IdCobrador = Preferences.Get("PreRolLogueado", "") == "Jefe"
                ? 0
                : Preferences.Get("PreIdCobradorLogueado", 0);
            prestamoParaGuardar.ProductoServicio = ProductoServicio;
            // A blank insurance value is saved as 0.
            prestamoParaGuardar.ValorSeguro = string.IsNullOrWhiteSpace(ValorSeguro) ? 0 : Convert.ToDecimal(ValorSeguro.Replace(",", "."), CultureInfo.InvariantCulture);

            if (Prestamo != null) //Al actualizar se descuenta lo ya pagado del crédito
            {
                // For example, a new total of 1200 with 300 already paid in "Pago a cuota"
                // payments leaves a balance of 900.
                var totalPagado = await ObtenerTotalPagado();

                prestamoParaGuardar.Saldo = totalAPagar - totalPagado;
            }
            else
            {
                prestamoParaGuardar.Saldo = totalAPagar;
            }


            // For example, a total of 1000 with 1100 already paid gives -100, which is clamped to
            // 0 and marks the credit as paid off.
            if (prestamoParaGuardar.Saldo <= 0) //Se liquidará el prestamo conservando la fecha de liquidación original
            {
                prestamoParaGuardar.Saldo = 0;
                prestamoParaGuardar.EstadoPrestamo = 1;
                prestamoParaGuardar.FechaLiquidacion = Prestamo?.FechaLiquidacion ?? DateTime.Today;
            }
            else
            {
                prestamoParaGuardar.EstadoPrestamo = 0;
                prestamoParaGuardar.FechaLiquidacion = null;
            }

            // Actualizar crédito existente: el server devuelve el saldo actualizado del cliente.
            if (Prestamo != null)
            {
                // Updating an existing credit: on success the payment dates are rebuilt first, and
                // then the client's new balance is broadcast.
                var response = await _prestamoService.ActualizarPrestamoV2(prestamoParaGuardar);

                if (response.Success)
                {
                    await ActualizarFechasDePago(prestamoParaGuardar);
                    if (response.Data != null)
                    {
                        // Without a loaded client, a minimal client carrying only the id and the
                        // new balance is sent instead.
                        if (Cliente != null)
                        {
                            Cliente.Saldo = response.Data.SaldoCliente;
                            WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new SendClienteMessage(
                                new ClienteModel { IdCliente = prestamoParaGuardar.IdCliente, Saldo = response.Data.SaldoCliente }));
                        }
                        // Flag for the client list to reload on its next appearance.
                        Preferences.Set("PreRefrescarListaClientes", true);
                    }
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(AppResources.Confirmación ?? "", AppResources.Se_actualizó_el_crédito__fechas_de_pago_y_saldo_del_cliente ?? "", RxAlertType.Success);
                    await Shell.Current.GoToAsync("..");
                }
                else
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", response.Message ?? AppResources.No_se_pudo_actualizar_el_crédito_ ?? "", RxAlertType.Success);
                }

                return;
            }

            // Crear crédito nuevo: el server devuelve el IdPrestamo real.
            var resultadoCreacion = await _prestamoService.CrearActualizarPrestamo(prestamoParaGuardar);

            if (resultadoCreacion.Success)
            {
                if (resultadoCreacion.Data != null)
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(":)", AppResources.Crédito_registrado_correctamente ?? "", RxAlertType.Success);
                    DialogService.ShowLoading(AppResources.Se_están_calculando_los_datos_del_crédito__Un_momento_por_favor__ ?? "");

                    // Keeps the saved model and adds the real id; the follow-up steps below all
                    // work from it.
                    ultimoPrestamo = prestamoParaGuardar;
                    ultimoPrestamo.IdPrestamo = resultadoCreacion.Data.IdPrestamo;

                    // Order matters: the dates must exist on the server before holidays and
                    // exceptions are applied to them, and before the due date is read back.
                    await CrearFechasDePago();

                    // Holiday and exception choices are sent only when the daily options were
                    // shown and the feature is available.
                    if (MostrarExcepcionesFechaPago)
                        await AplicarPreferenciasFechaAlCreditoRecienCreado(ultimoPrestamo.IdPrestamo);

                    if (!await consultaYActualizarFechaVencimientoPrestamo(ultimoPrestamo))
                    {
                        // Si el server no devolvió el cronograma se usa la fecha de vencimiento
                        // calculada localmente en CrearFechasDePago.
                        ultimoPrestamo.FechaVencimiento = fechaVencimientoCalculadaLocal;
                        await _prestamoService.ActualizarFechaVencimientoPrestamo(ultimoPrestamo);
                    }

                    // Uses Cliente.IdCliente, so a new credit needs the client passed in through
                    // navigation.
                    await ActualizarSaldoEnCliente(Cliente.IdCliente);

                    // Returns to the previous page, then opens PagoView with the client and the
                    // new credit.
                    var data = new Dictionary<string, object> { { "miCliente", Cliente }, { "miPrestamo", ultimoPrestamo } };

                    DialogService.HideLoading();
                    await Shell.Current.GoToAsync("..");
                    await Shell.Current.GoToAsync("PagoView", false, data);
                }
                else
                {
                    DialogService.HideLoading();
                    await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", AppResources.El_crédito_se_guardó_pero_no_se_pudo_cargar_su_información ?? "", RxAlertType.Success);
                }
            }
            else
            {
                DialogService.HideLoading();
                await RxAlertHelper.ShowAlertAsync(AppResources.Error ?? "", resultadoCreacion.Message ?? AppResources.No_se_pudo_registrar_el_crédito_ ?? "", RxAlertType.Success);
            }
        }
        catch (Exception ex)
        {
            // The loading indicator is hidden after the error message has been shown.
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
            DialogService.HideLoading();
        }

        return;
    }

    /// <summary>
    /// Adds up ValorPago for payments whose TipoPago is "Pago a cuota"; other payment types are
    /// ignored. A failed request counts as 0 paid.
    /// </summary>
    async Task<decimal> ObtenerTotalPagado()
    {
        decimal totalPagado = 0;
        var listaPagosPorIdPrestamo = new List<PagoModel>();
        var result = await _pagoService.ObtenerPagosPorIdPrestamo(Prestamo.IdPrestamo.ToString());
        if (result.Success)
        {
            listaPagosPorIdPrestamo = result.Data;
        }
        foreach (var item in listaPagosPorIdPrestamo.Where(a => a.TipoPago == "Pago a cuota").OrderByDescending(a => a.IdPago))
        {
            totalPagado += item.ValorPago;
        }

        return totalPagado;
    }

    [RelayCommand]
    async Task EliminarPrestamo()
    {
        // The Supervisor role cannot delete credits.
        if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
        {
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Acceso_Restringido_ ?? "",
                AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "",
                RxAlertType.Success);
            return;
        }

        try
        {
            // Deletion is blocked while the credit has payments recorded today.
            var respuestaPagosHoy = await _pagoService.VerificarPagosHoyPorIdCredito(Prestamo.IdPrestamo.ToString());

            if (respuestaPagosHoy.Data.PagosHoy)
            {
                await RxAlertHelper.ShowAlertAsync(
                AppResources.Alerta ?? "",
                AppResources.mensajeVerificaPagosHoyPorIdCredito ?? "",
                RxAlertType.Success);
                return;
            }

            PrestamoModel prestamo = new PrestamoModel();
            prestamo.IdPrestamo = Prestamo.IdPrestamo;

            string mensajeBase = $"Si eliminas este crédito también serán eliminados los pagos asociados, ten esto en cuenta por si tiene pagos registrados el día de hoy, en este caso debes esperar hasta realizar el cierre de caja para eliminarlo.";

            var respuestaDialogo = await Shell.Current.DisplayAlertAsync(
                AppResources.Confirmación ?? "",
                $"{mensajeBase}\n\nNo quedará registro alguno de los pagos ni de este crédito.\n\n¿Realmente deseas eliminar el crédito?",
                AppResources.Si ?? "",
                AppResources.No ?? "");

            if (!respuestaDialogo)
            {
                return;
            }

            DialogService.ShowLoading(AppResources.Se_están_eliminando_los_datos_del_crédito_y_recalculando_el_saldo_del_cliente__un_momento_por_favor__ ?? "");

            var respuestaEliminacion = await _prestamoService.EliminarPrestamoV2(prestamo);

            // The client's balance is updated only when the server succeeds, returns data, and a
            // client is loaded.
            if (respuestaEliminacion.Success && respuestaEliminacion.Data != null && Cliente != null)
            {
                Cliente.Saldo = respuestaEliminacion.Data.SaldoCliente;
                //Mensaje para actualizar detalle de cliente en index
                WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
            }

            DialogService.HideLoading();

            // Shows whatever message the server returned, then goes back, whether or not the
            // deletion succeeded.
            await RxAlertHelper.ShowAlertAsync(
                AppResources.Eliminación_de_registro ?? "",
                respuestaEliminacion.Message,
                RxAlertType.Success);

            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            DialogService.HideLoading();

            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }

        return;
    }

    /// <summary>
    /// Example: value 1000 at 20% with "total" mode and 10 cuotas gives interest 200, total 1200
    /// and cuota 120. With "mensual" mode on "Cobro semanal" and 8 cuotas, the factor is 8 / 4 = 2,
    /// so interest is 400, total 1400 and cuota 175. int.Parse relies on the cuota validation done
    /// earlier.
    /// </summary>
    void CalcularValoresModalidadPagoACuotas()
    {
        decimal totalPagar;
        int cuotas = int.Parse(CantidadCuotas);
        decimal interesTotal = Convert.ToDecimal(Valor.Replace(",", "."), CultureInfo.InvariantCulture) * Convert.ToDecimal(Interes.Replace(",", "."), CultureInfo.InvariantCulture) / 100;
        interesTotal *= FactorInteresPorModalidad(ModalidadInteresEfectiva, TipoCobroSeleccionado, cuotas);
        totalPagar = Convert.ToDecimal(Valor.Replace(",", "."), CultureInfo.InvariantCulture) + interesTotal;
        totalAPagar = totalPagar;
        cuota = totalPagar / cuotas;
    }

    // Interés mensual: el porcentaje se aplica por cada mes del plazo. "Cobro mensual" sin
    // modalidad guardada se trata como interés mensual. Interés total: se aplica una sola vez.
    static decimal FactorInteresPorModalidad(string modalidadInteres, string tipoCobro, int cuotas)
    {
        // The factor is 1 for "total" mode, and also for a null mode unless the charge type is
        // "Cobro mensual".
        if (!(modalidadInteres == ModalidadInteresMensual || (modalidadInteres == null && tipoCobro == "Cobro mensual")))
            return 1;

        // Converts the cuotas into months: monthly uses cuotas, biweekly cuotas/2, weekly
        // cuotas/4, and daily or anything else cuotas/30. For example, 45 daily cuotas give a
        // factor of 1.5.
        return tipoCobro switch
        {
            "Cobro mensual" => cuotas,
            "Cobro quincenal" => cuotas / 2.0m,
            "Cobro semanal" => cuotas / 4.0m,
            _ => cuotas / 30.0m
        };
    }

    /// <summary>
    /// Reads the balance from the server and parses it with the invariant culture. It then writes
    /// the balance to the loaded client and back to the server, and broadcasts the change.
    /// </summary>
    async Task ActualizarSaldoEnCliente(int idCliente)
    {
        try
        {
            var result = await _clienteService.ObtenerSaldoDelCliente(idCliente.ToString());

            ClienteModel clienteSaldo = new ClienteModel();
            clienteSaldo.IdCliente = idCliente;
            clienteSaldo.Saldo = Convert.ToDecimal(result.Data.MiSaldo, CultureInfo.InvariantCulture);
            Cliente.Saldo = clienteSaldo.Saldo;
            await _clienteService.ActualizarSaldoEnCliente(clienteSaldo);

            //Mensaje para actualizar detalle de cliente en index
            WeakReferenceMessenger.Default.Send(new SendClienteMessage(Cliente));
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    // Genera localmente las fechas de pago. Con fechaInicioEsPrimeraCuota la fecha de inicio
    // cuenta como primera cuota (en cobro diario solo si es un día cobrable).
    List<DateTime> GenerarFechasLocalPreview(DateTime fechaInicio, string tipoCobro, int totalCuotas, bool omitirSabados, bool omitirDomingos, bool fechaInicioEsPrimeraCuota = false, IEnumerable<DateTime> fechasAExcluir = null)
    {
        // Exclusions are compared by date only, so a time of day on an excluded value does not
        // matter.
        var feedBackFechas = new List<DateTime>();
        var fechaCiclo = fechaInicio;
        var fechasExcluidas = fechasAExcluir != null
            ? new HashSet<DateTime>(fechasAExcluir.Select(f => f.Date))
            : null;

        switch (tipoCobro)
        {
            case "Cobro diario":
                var fechaCandidata = fechaCiclo;
                int intentos = 0;
                // The start date counts as the first cuota only when requested and when it is not
                // a skipped weekday or an excluded date.
                if (fechaInicioEsPrimeraCuota
                    && !((omitirDomingos && fechaCandidata.DayOfWeek == DayOfWeek.Sunday)
                        || (omitirSabados && fechaCandidata.DayOfWeek == DayOfWeek.Saturday)
                        || (fechasExcluidas != null && fechasExcluidas.Contains(fechaCandidata.Date))))
                {
                    feedBackFechas.Add(fechaCandidata);
                }

                // Moves forward one day at a time, skipping omitted weekdays and excluded dates.
                // It stops after totalCuotas × 3 steps even if fewer dates were found. Example:
                // starting on a Friday with Sundays omitted and 3 cuotas gives Friday, Saturday
                // and Monday.
                while (feedBackFechas.Count < totalCuotas && intentos < totalCuotas * 3)
                {
                    fechaCandidata = fechaCandidata.AddDays(1);
                    if ((omitirDomingos && fechaCandidata.DayOfWeek == DayOfWeek.Sunday)
                        || (omitirSabados && fechaCandidata.DayOfWeek == DayOfWeek.Saturday)
                        || (fechasExcluidas != null && fechasExcluidas.Contains(fechaCandidata.Date)))
                    {
                        intentos++;
                        continue;
                    }
                    feedBackFechas.Add(fechaCandidata);
                    intentos++;
                }
                break;

            // Weekly and biweekly schedules ignore weekday omission and exclusions. For 3 weekly
            // cuotas from day 1, the result is 1, 8, 15 with the flag and 8, 15, 22 without it.
            case "Cobro semanal":
                if (fechaInicioEsPrimeraCuota)
                    feedBackFechas.Add(fechaCiclo);
                for (int i = feedBackFechas.Count; i < totalCuotas; i++)
                {
                    fechaCiclo = fechaCiclo.AddDays(7);
                    feedBackFechas.Add(fechaCiclo);
                }
                break;

            case "Cobro quincenal":
                if (fechaInicioEsPrimeraCuota)
                    feedBackFechas.Add(fechaCiclo);
                for (int i = feedBackFechas.Count; i < totalCuotas; i++)
                {
                    fechaCiclo = fechaCiclo.AddDays(15);
                    feedBackFechas.Add(fechaCiclo);
                }
                break;

            // Each date is computed from the start date instead of the previous one, so the day of
            // month stays fixed. Starting on 31 January gives the last day of February, then 31
            // March.
            case "Cobro mensual" when fechaInicioEsPrimeraCuota:
                feedBackFechas.Add(fechaInicio);
                for (int i = 1; feedBackFechas.Count < totalCuotas; i++)
                {
                    feedBackFechas.Add(fechaInicio.AddMonths(i));
                }
                break;

            // Covers monthly without the flag and any unknown type. Each date is 30 days after the
            // previous one, and the start date is never included.
            default:
                for (int i = 0; i < totalCuotas; i++)
                {
                    fechaCiclo = fechaCiclo.AddDays(30);
                    feedBackFechas.Add(fechaCiclo);
                }
                break;
        }

        return feedBackFechas;
    }


    // Crea las fechas de pago del crédito recién registrado y guarda la última como
    // fecha de vencimiento de respaldo.
    async Task CrearFechasDePago()
    {
        try
        {
            // Without a first charge date, the schedule starts one step after the credit date
            // instead of on it. Holidays and exceptions are not excluded here; the server receives
            // them afterwards.
            DateTime fechaInicio = ultimoPrestamo.FechaPrimerCobro ?? ultimoPrestamo.FechaPrestamo;
            List<DateTime> feedBackFechas = new List<DateTime>();

            bool omitirDomingos = OmitirDomingos;
            bool omitirSabados = OmitirSabados;
            int cuotas = ultimoPrestamo.CantidadCuotasPrestamo;


            feedBackFechas = GenerarFechasLocalPreview(
                fechaInicio, ultimoPrestamo.TipoCobro, cuotas, omitirSabados, omitirDomingos, fechaInicioEsPrimeraCuota: ultimoPrestamo.FechaPrimerCobro != null);

            // The server receives the dates as one comma-separated string of yyyy-MM-dd values.
            string cronogramaFechas = string.Join(",", feedBackFechas.Select(f => f.ToString("yyyy-MM-dd")));

            var postFechasPago = new FechasPagoModel
            {
                IdPrestamo = ultimoPrestamo.IdPrestamo,
                Fechas = cronogramaFechas
            };

            // Stored before the post, so the creation flow can still use it as the due date if the
            // server's schedule cannot be read back.
            fechaVencimientoCalculadaLocal = feedBackFechas.Last();
            await _fechasPagoService.CrearFechasPago(postFechasPago);
        
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    // Aplica al crédito recién creado las opciones de festivos y días puntuales
    // elegidas antes de guardarlo.
    async Task AplicarPreferenciasFechaAlCreditoRecienCreado(int idPrestamo)
    {
        try
        {
            // Only turning holidays on is sent; off is the server's state when nothing is sent.
            if (OmitirFestivos)
            {
                await _fechasPagoService.ActualizarOmitirFestivosCredito(
                    idPrestamo, true, OmitirSabados, OmitirDomingos);
            }

            if (ExcepcionesGuardadas.Count > 0)
            {
                await _fechasPagoService.AgregarExcepcionFechaPago(new ExcepcionFechaPagoModel
                {
                    IdPrestamo = idPrestamo,
                    Fechas = ExcepcionesGuardadas.ToList(),
                    OmitirSabados = OmitirSabados,
                    OmitirDomingos = OmitirDomingos
                });
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    // Actualiza las fechas de pago del crédito editado y su fecha de vencimiento.
    async Task ActualizarFechasDePago(PrestamoModel prestamo)
    {
        try
        {
            // Same generation rule as CrearFechasDePago. This request also carries the Saturday
            // and Sunday regime, and then the due date is read back from the server.
            DateTime fechaInicio = prestamo.FechaPrimerCobro ?? prestamo.FechaPrestamo;
            List<DateTime> feedBackFechas = new List<DateTime>();

            bool omitirDomingos = OmitirDomingos;
            bool omitirSabados = OmitirSabados;
            int cuotas = prestamo.CantidadCuotasPrestamo;


            feedBackFechas = GenerarFechasLocalPreview(
                fechaInicio, prestamo.TipoCobro, cuotas, omitirSabados, omitirDomingos, fechaInicioEsPrimeraCuota: prestamo.FechaPrimerCobro != null);

            string cronogramaFechas = string.Join(",", feedBackFechas.Select(f => f.ToString("yyyy-MM-dd")));


            FechasPagoModel postFechasPago = new FechasPagoModel
            {
                IdPrestamo = Prestamo.IdPrestamo,
                Fechas = cronogramaFechas,
                OmitirSabados = omitirSabados,
                OmitirDomingos = omitirDomingos
            };

            await _fechasPagoService.ActualizarFechasPago(postFechasPago);

            await consultaYActualizarFechaVencimientoPrestamo(prestamo);

        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    // Consulta las fechas de pago guardadas en el server y persiste la última como fecha de
    // vencimiento del crédito. Retorna false si el server no devolvió fechas.
    async Task<bool> consultaYActualizarFechaVencimientoPrestamo(PrestamoModel prestamo)
    {
        try
        {
            // Polls up to 10 times, pausing 300 ms after each failure, so it can wait about 3
            // seconds before giving up.
            rptFechasP = new BaseResponse<FechasPagoModel>();

            int intentos = 0;

            while (!rptFechasP.Success && intentos < 10)
            {
                intentos++;

                rptFechasP = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(prestamo.IdPrestamo);
                if (rptFechasP.Success) break;

                // Reintenta mientras el servidor no devuelva las fechas
                await Task.Delay(300);
            }

            if (!rptFechasP.Success) return false;
            if (rptFechasP.Data == null || string.IsNullOrWhiteSpace(rptFechasP.Data.Fechas))
                return false;

            // The due date is the last comma-separated value in the server's schedule.
            string[] fechasPagoPorIdPrestamo = rptFechasP.Data.Fechas.Split(',');
            _fechaVencimiento = Convert.ToDateTime(fechasPagoPorIdPrestamo.Last());

            prestamo.FechaVencimiento = _fechaVencimiento;
            await _prestamoService.ActualizarFechaVencimientoPrestamo(prestamo);
            return true;
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
            return false;
        }

    }

    // Carga los datos de un préstamo existente para editarlo
    void CargarCampos()
    {
        // The flag stays set during every assignment below and is cleared in finally even if one
        // of them throws. The change handlers still run, but they neither count these assignments
        // as user edits nor suggest dates.
        _cargandoCampos = true;
        try
        {
            FechaRegistro = Prestamo.FechaPrestamo;
            // A credit without a first charge date shows its credit date instead.
            FechaPrimerCobro = Prestamo.FechaPrimerCobro ?? Prestamo.FechaPrestamo;
            Valor = Prestamo.ValorPrestamo.ToString();
            Interes = Prestamo.Interes.ToString();
            TipoCobroSeleccionado = Prestamo.TipoCobro;
            CantidadCuotas = Prestamo.CantidadCuotasPrestamo.ToString();
            ProductoServicio = Prestamo.ProductoServicio;
            ValorSeguro = Prestamo.ValorSeguro.ToString();

            // A credit without a stored mode shows "mensual" for monthly charging and "total"
            // otherwise. This matches the null rule in FactorInteresPorModalidad.
            string valorModalidadActual = Prestamo.ModalidadInteres
                ?? (TipoCobroSeleccionado == "Cobro mensual" ? ModalidadInteresMensual : ModalidadInteresTotal);
            ModalidadInteresOpcionSeleccionada =
                ListaModalidadesInteres.FirstOrDefault(o => o.Valor == valorModalidadActual);

            // Rebuilt once more after all fields are set, because the handlers ran on partly
            // loaded state.
            ActualizarResumenCredito();
        }
        finally
        {
            _cargandoCampos = false;
        }
    }


    void ValidarOpcionesCobroDiario()
    {
        // The daily options appear only for "Cobro diario", compared case-insensitively.
        IsVisibleOpcionesCobroDiario = !string.IsNullOrWhiteSpace(TipoCobroSeleccionado) && TipoCobroSeleccionado.Equals("Cobro diario", StringComparison.OrdinalIgnoreCase);
    }

    // Días entre la fecha del crédito y el primer cobro sugerido según el tipo de cobro.
    static int PasoDiasPorTipoCobro(string tipoCobro) => tipoCobro switch
    {
        "Cobro diario" => 1,
        "Cobro semanal" => 7,
        "Cobro quincenal" => 15,
        _ => 1 // "Cobro mensual" va por su propia rama en OnTipoCobroSeleccionadoChanged
    };

    void CargarOpcionesCobroDiarioDesdePreferencias()
    {
        // Without stored values, Sundays are omitted and Saturdays are not.
        OmitirSabados = Preferences.Get(PreOmitirSabadosCreditoDiario, false);
        OmitirDomingos = Preferences.Get(PreOmitirDomingosCreditoDiario, true);
    }

    // Al cambiar sábados o domingos vuelve a consultar los festivos (solo consulta,
    // nunca escribe en BD).
    void RefrescarFestivosTrasCambioSabadosDomingos()
    {
        // A new credit runs the debounced local holiday lookup; an existing credit refetches from
        // the server without waiting.
        if (Prestamo == null)
        {
            _ = DebounceCargarFestivosEnRangoParaCreditoNuevo();
            return;
        }

        _ = CargarDatosExcepcionesFechaPago();
    }

    // Resumen del crédito (total a pagar, valor cuota, cuotas, fechas y plan de pagos);
    // se limpia si los datos del formulario no son válidos.
    void ActualizarResumenCredito()
    {
        try
        {
            // Everything is reset first, so any early return below leaves a hidden, zeroed
            // summary.
            IsVisibleResumenCredito = false;
            TotalAPagarResumen = "$ 0";
            ValorCuotaResumen = "$ 0";
            MontoResumen = "$ 0";
            TasaResumen = "";
            CuotasResumen = "";
            TotalInteresesResumen = "$ 0";
            FechasResumen = "";
            NumeroCreditoResumen = "";
            IsVisibleNumeroCreditoResumen = false;
            _planDeCuotasCalculado = new List<CuotaPlanItemModel>();
            PlanDeCuotas.Clear();

            // The value and the count must be positive; the interest only needs to parse.
            if (string.IsNullOrWhiteSpace(Valor) || string.IsNullOrWhiteSpace(Interes) || string.IsNullOrWhiteSpace(CantidadCuotas))
                return;

            if (!decimal.TryParse(Valor.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorParsed))
                return;
            if (!decimal.TryParse(Interes.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal interesParsed))
                return;
            if (!int.TryParse(CantidadCuotas, out int cuotasParsed))
                return;
            if (valorParsed <= 0 || cuotasParsed <= 0)
                return;

            // Same formula as CalcularValoresModalidadPagoACuotas, so the preview and the saved
            // totals agree.
            decimal interesTotal = valorParsed * interesParsed / 100;
            interesTotal *= FactorInteresPorModalidad(ModalidadInteresEfectiva, TipoCobroSeleccionado, cuotasParsed);
            decimal total = valorParsed + interesTotal;
            decimal valorCuota = total / cuotasParsed;

            TotalAPagarResumen = total.ToString("C2", CultureInfo.CurrentCulture);
            ValorCuotaResumen = valorCuota.ToString("C2", CultureInfo.CurrentCulture);
            MontoResumen = valorParsed.ToString("C2", CultureInfo.CurrentCulture);
            TotalInteresesResumen = interesTotal.ToString("C2", CultureInfo.CurrentCulture);
            TasaResumen = interesParsed.ToString(CultureInfo.CurrentCulture) + "%";
            // "Cobro semanal" becomes "semanal" and then "Semanal", so CuotasResumen reads, for
            // example, "12 · Semanal".
            string tipoCobroCorto = TipoCobroSeleccionado?.Replace("Cobro ", "");
            CuotasResumen = $"{cuotasParsed} · {CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tipoCobroCorto ?? "")}";

            // Si el formulario coincide con el crédito guardado y el último fetch, se usa el
            // cronograma real del server; si no, se recalcula localmente.
            bool fetchServerEnVigor =
                Prestamo != null
                && FechaPrimerCobro.Date == (Prestamo.FechaPrimerCobro ?? Prestamo.FechaPrestamo).Date
                && cuotasParsed == Prestamo.CantidadCuotasPrestamo
                && TipoCobroSeleccionado == Prestamo.TipoCobro
                && OmitirSabados == _omitirSabadosDelFetch
                && OmitirDomingos == _omitirDomingosDelFetch;

            var festivosExcepciones = Prestamo != null
                ? FestivosDelCredito.Select(f => f.Fecha)
                : _festivosEnRangoCreditoNuevo;
            // Holidays are added to the exclusions only when they are omitted and some were found.
            IEnumerable<DateTime> exclusionesRecalculo = OmitirFestivos && festivosExcepciones.Any()
                ? ExcepcionesGuardadas.Concat(festivosExcepciones)
                : ExcepcionesGuardadas;

            // The server's schedule is used only while the form still matches the stored credit
            // and the last fetch, and only when it holds dates.
            List<DateTime> fechasCronograma = fetchServerEnVigor && _fechasProgramadas.Count > 0
                ? _fechasProgramadas
                : GenerarFechasLocalPreview(
                    FechaPrimerCobro.Date, TipoCobroSeleccionado, cuotasParsed,
                    OmitirSabados, OmitirDomingos, fechaInicioEsPrimeraCuota: true,
                    fechasAExcluir: exclusionesRecalculo);

            FechasResumen = fechasCronograma.Count > 0
                ? $"{FechaPrimerCobro.Date:dd/MM/yyyy} → {fechasCronograma[^1]:dd/MM/yyyy}"
                : $"{FechaPrimerCobro.Date:dd/MM/yyyy}";

            IsVisibleNumeroCreditoResumen = Prestamo != null;
            NumeroCreditoResumen = Prestamo != null ? $"N.º {Prestamo.IdPrestamo}" : "";

            // The plan gets the same dates as FechasResumen, so both show the same end date.
            ActualizarPlanDeCuotas(fechasCronograma, valorParsed, interesTotal, cuotasParsed);
            IsVisibleResumenCredito = true;
        }
        catch
        {
            IsVisibleResumenCredito = false;
            TotalAPagarResumen = "$ 0";
            ValorCuotaResumen = "$ 0";
            MontoResumen = "$ 0";
            TasaResumen = "";
            CuotasResumen = "";
            TotalInteresesResumen = "$ 0";
            FechasResumen = "";
            NumeroCreditoResumen = "";
            IsVisibleNumeroCreditoResumen = false;
            _planDeCuotasCalculado = new List<CuotaPlanItemModel>();
            PlanDeCuotas.Clear();
        }
    }

    // La última cuota absorbe el residuo del redondeo para que capital e interés sumen el total.
    void ActualizarPlanDeCuotas(List<DateTime> fechasCronograma, decimal valorCredito, decimal interesCalculado, int cuotasCredito)
    {
        // The number of rows follows the schedule's length, not cuotasCredito. With a shorter
        // schedule, the last row absorbs the remainder.
        _planDeCuotasCalculado = new List<CuotaPlanItemModel>();

        if (fechasCronograma.Count == 0 || cuotasCredito <= 0)
        {
            SincronizarPlanDeCuotasVisible();
            return;
        }

        // Example: 1000 capital, 200 interest, 3 cuotas. Bases are 333.33 and 66.67, so rows 1 and
        // 2 are 400.00 each, leaving 800 and then 400. Row 3 takes 1000 − 666.66 = 333.34 capital
        // and 200 − 133.34 = 66.66 interest, 400.00 in total, and shows a balance of 0.
        decimal capitalBase = Math.Round(valorCredito / cuotasCredito, 2, MidpointRounding.AwayFromZero);
        decimal interesBase = Math.Round(interesCalculado / cuotasCredito, 2, MidpointRounding.AwayFromZero);

        decimal saldoRestante = valorCredito + interesCalculado;
        decimal capitalPagado = 0m;
        decimal interesPagado = 0m;

        for (int i = 0; i < fechasCronograma.Count; i++)
        {
            bool esUltima = i == fechasCronograma.Count - 1;

            decimal capital = esUltima ? valorCredito - capitalPagado : capitalBase;
            decimal interes = esUltima ? interesCalculado - interesPagado : interesBase;

            capitalPagado += capital;
            interesPagado += interes;
            saldoRestante -= capital + interes;

            _planDeCuotasCalculado.Add(new CuotaPlanItemModel
            {
                NumeroCuotaTexto = (i + 1).ToString(),
                FechaVenceTexto = fechasCronograma[i].ToString("dd/MM/yyyy"),
                CapitalTexto = capital.ToString("C2", CultureInfo.CurrentCulture),
                InteresTexto = interes.ToString("C2", CultureInfo.CurrentCulture),
                TotalTexto = (capital + interes).ToString("C2", CultureInfo.CurrentCulture),
                SaldoTexto = (esUltima ? 0m : saldoRestante).ToString("C2", CultureInfo.CurrentCulture)
            });
        }

        SincronizarPlanDeCuotasVisible();
    }

    // Materializa o limpia la colección vinculada a la lista visible.
    void SincronizarPlanDeCuotasVisible()
    {
        // Builds a new collection from the computed plan when expanded, and clears the list when
        // collapsed.
        if (IsExpandedPlanCuotas)
        {
            PlanDeCuotas = new ObservableCollection<CuotaPlanItemModel>(_planDeCuotasCalculado);
            return;
        }

        PlanDeCuotas.Clear();
    }

    [RelayCommand]
    async Task TogglePlanCuotas()
    {
        IsExpandedPlanCuotas = !IsExpandedPlanCuotas;

        // Collapsing clears the list at once. Expanding shows the loading indicator and waits
        // briefly before building a possibly long list.
        if (!IsExpandedPlanCuotas)
        {
            SincronizarPlanDeCuotasVisible();
            return;
        }

        DialogService.ShowLoading("Un momento por favor...", true);
        await Task.Delay(50);
        SincronizarPlanDeCuotasVisible();
        DialogService.HideLoading();
    }

    string LineaNumeroCreditoTexto()
    {
        // Empty for a new credit, because NumeroCreditoResumen is only set when editing.
        return !string.IsNullOrEmpty(NumeroCreditoResumen)
            ? "Crédito: " + NumeroCreditoResumen + "\n"
            : "";
    }

    string LineaValorSeguroYProductoTexto()
    {
        string texto = "";

        if (!string.IsNullOrWhiteSpace(ValorSeguro))
            texto += "\nValor del seguro: " + ValorSeguro;

        if (!string.IsNullOrWhiteSpace(ProductoServicio))
            texto += "\nProducto / Servicio: " + ProductoServicio;

        return texto;
    }

    string ConstruirTextoCronograma()
    {
        // Reads the computed plan, so the printed plan does not depend on whether the panel is
        // expanded.
        if (_planDeCuotasCalculado.Count == 0)
            return "";

        var lineas = _planDeCuotasCalculado.Select(c =>
            $"{c.NumeroCuotaTexto}. {c.FechaVenceTexto} - Capital {c.CapitalTexto} - Interés {c.InteresTexto} - Cuota {c.TotalTexto} - Saldo {c.SaldoTexto}");

        return "\nPLAN DE PAGOS\n" + string.Join("\n", lineas) + "\n";
    }

    [RelayCommand]
    async Task ImprimirCotizacion()
    {
        try
        {
            // Printing needs a valid summary, Bluetooth turned on, and a saved printer name.
            if (!IsVisibleResumenCredito)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Completa_los_datos_del_crédito_antes_de_imprimir_la_cotización_ ?? "", RxAlertType.Success);
                return;
            }

            var blueToothService = DependencyService.Resolve<IBlueToothService>();

            if (!blueToothService.ValidarBluetooth())
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Verifica_que_tengas_activado_el_Bluetooth_del_dispositivo_y_la_impresora_encendida ?? "", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(Preferences.Get("PreNombreImpresora", "")))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Para_poder_utilizar_esta_opción_primero_debes_seleccionar_una_impresora ?? "", RxAlertType.Success);
                return;
            }

            string atendidoPor = Preferences.Get("PreRolLogueado", "") == "Cobrador"
                ? "\nAtendido por: " + Preferences.Get("PreNombreCobradorLogueado", "")
                : string.Empty;

            // The company header is added only when the preference is exactly "Y".
            string encabezadoEmpresa = Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y"
                ? $"{Preferences.Get("PreNombreEmpresa", "")}\n\n{Preferences.Get("PreDireccionEmpresa", "")}\n\nTel: {Preferences.Get("PreTelefonoEmpresa", "")}\n\n"
                : string.Empty;

            string nombreImpresora = Preferences.Get("PreNombreImpresora", "");

            // Plain-text ticket built from the summary strings already formatted in the current
            // culture.
            string texto =
                $"{encabezadoEmpresa}****************\nCOTIZACION DE CREDITO\n****************\n\n" +
                $"{LineaNumeroCreditoTexto()}Sr(a) {Cliente?.NombreCompletoCliente}" +
                $"\n\nMonto solicitado: {MontoResumen}." +
                $"\n\nTasa: {TasaResumen}." +
                $"\n\nCuotas: {CuotasResumen}." +
                $"\n\nValor de cuota: {ValorCuotaResumen}." +
                $"\n\nTotal intereses: {TotalInteresesResumen}." +
                $"\n\nTotal a pagar: {TotalAPagarResumen}." +
                $"\n\nFechas: {FechasResumen}.{LineaValorSeguroYProductoTexto()}\n{ConstruirTextoCronograma()}" +
                $"\n*******************************\nCotizacion preliminar, sujeta a condiciones finales.\nImpreso el: {DateTime.Now:dd/MM/yyyy HH:mm:ss}{atendidoPor}" +
                "\n*******************************\n\n\n\n";

            await blueToothService.Print(nombreImpresora, texto);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    async Task CompartirCotizacionTexto()
    {
        try
        {
            if (!IsVisibleResumenCredito)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Completa_los_datos_del_crédito_antes_de_compartir_la_cotización_ ?? "", RxAlertType.Success);
                return;
            }

            // Shares the generated PDF file through the system share sheet.
            string rutaPdf = await GenerarPdfCotizacionEnCache();

            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Cotización de crédito",
                File = new ShareFile(rutaPdf)
            });
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    async Task CompartirCotizacionPdf()
    {
        try
        {
            if (!IsVisibleResumenCredito)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Completa_los_datos_del_crédito_antes_de_compartir_la_cotización_ ?? "", RxAlertType.Success);
                return;
            }

            string rutaPdf = await GenerarPdfCotizacionEnCache();

            // Opens the generated PDF with the device's default viewer.
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(rutaPdf)
            });
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    async Task<string> GenerarPdfCotizacionEnCache()
    {
        // Takes a copy of the computed plan, so later edits to the form do not change this
        // document.
        var documento = new CotizacionCreditoDocument
        {
            NombreCliente = Cliente?.NombreCompletoCliente,
            NumeroCreditoTexto = NumeroCreditoResumen,
            MontoTexto = MontoResumen,
            TasaTexto = TasaResumen,
            CuotasTexto = CuotasResumen,
            TotalInteresesTexto = TotalInteresesResumen,
            TotalAPagarTexto = TotalAPagarResumen,
            ValorCuotaTexto = ValorCuotaResumen,
            FechasTexto = FechasResumen,
            ValorSeguroTexto = ValorSeguro,
            ProductoServicioTexto = ProductoServicio,
            PlanDeCuotas = _planDeCuotasCalculado.ToList()
        };
        documento.LogoBytes = await CargarLogoAsync();

        // Written to the app cache under a name stamped to the second.
        string ruta = Path.Combine(FileSystem.CacheDirectory, $"Cotizacion_{DateTime.Now:yyyyMMddHHmmss}.pdf");
        File.WriteAllBytes(ruta, documento.Generar());
        return ruta;
    }

    // Logo configurado para el estado de cuenta (archivo local o URL); si no hay, la marca de agua de la app.
    static async Task<byte[]> CargarLogoAsync()
    {
        try
        {
            // Tries a local file first, then downloads from an absolute URI. Errors are ignored
            // and fall through to the packaged watermark, and the result is null if that fails
            // too.
            string rutaLogo = Preferences.Get("PreRutaLogoEmpresaEstadoCuenta", "");

            if (!string.IsNullOrWhiteSpace(rutaLogo))
            {
                if (File.Exists(rutaLogo))
                    return await File.ReadAllBytesAsync(rutaLogo);

                if (Uri.TryCreate(rutaLogo, UriKind.Absolute, out Uri uri))
                {
                    using (var client = new HttpClient())
                    {
                        return await client.GetByteArrayAsync(uri);
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            using (var logoStream = await FileSystem.OpenAppPackageFileAsync("marcaagua.png"))
            using (var ms = new MemoryStream())
            {
                await logoStream.CopyToAsync(ms);
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    partial void OnTipoCobroOpcionSeleccionadaChanged(OpcionTipoCobroModel value)
    {
        // A cleared selection leaves the charge type as it was.
        if (value != null)
            TipoCobroSeleccionado = value.Valor;
    }

    partial void OnFechaPrimerCobroChanged(DateTime value)
    {
        // Counts as a manual edit only when neither loading nor the automatic suggestion is
        // setting the date.
        if (!_cargandoCampos && !_actualizandoFechaPrimerCobroAutomaticamente)
            _fechaPrimerCobroEditadaManualmente = true;

        IsExpandedPlanCuotas = false;
        ActualizarResumenCredito();
        _ = DebounceCargarFestivosEnRangoParaCreditoNuevo();
    }

    partial void OnValorChanged(string value)
    {
        IsExpandedPlanCuotas = false;
        ActualizarResumenCredito();
    }

    partial void OnInteresChanged(string value)
    {
        IsExpandedPlanCuotas = false;
        ActualizarResumenCredito();
    }

    partial void OnTipoCobroSeleccionadoChanged(string value)
    {
        // Keeps the picker's selected item in step when the string is set directly, as
        // CargarCampos does.
        TipoCobroOpcionSeleccionada = ListaOpcionesTipoCobro.FirstOrDefault(o => o.Valor == value);
        IsExpandedPlanCuotas = false;
        // Monthly charging labels the field as monthly interest.
        EtiquetaInteres = value == "Cobro mensual" ? AppResources.Interés_mensual : AppResources.Interés;
        ValidarOpcionesCobroDiario();
        ActualizarResumenCredito();
        _ = DebounceCargarFestivosEnRangoParaCreditoNuevo();

        // Sugiere la fecha del primer cobro mientras el usuario no la haya editado.
        if (!_cargandoCampos && !_fechaPrimerCobroEditadaManualmente && !string.IsNullOrWhiteSpace(value))
        {
            _actualizandoFechaPrimerCobroAutomaticamente = true;
            try
            {
                // Example: registered on 10 March, weekly suggests 17 March, daily 11 March and
                // monthly 10 April. This assignment fires OnFechaPrimerCobroChanged, whose
                // debounce replaces the one started above.
                FechaPrimerCobro = value == "Cobro mensual"
                    ? FechaRegistro.Date.AddMonths(1)
                    : FechaRegistro.Date.AddDays(PasoDiasPorTipoCobro(value));
            }
            finally
            {
                _actualizandoFechaPrimerCobroAutomaticamente = false;
            }
        }
    }

    partial void OnCantidadCuotasChanged(string value)
    {
        IsExpandedPlanCuotas = false;
        ActualizarResumenCredito();
        _ = DebounceCargarFestivosEnRangoParaCreditoNuevo();
    }

    partial void OnModalidadInteresOpcionSeleccionadaChanged(OpcionModalidadInteresModel value)
    {
        IsExpandedPlanCuotas = false;

        // Only a change made outside CargarCampos counts as the user choosing a mode for
        // ModalidadInteresEfectiva.
        if (!_cargandoCampos)
            _modalidadInteresTocadaPorUsuario = true;

        ActualizarResumenCredito();
    }

    partial void OnOmitirSabadosChanged(bool value)
    {
        IsExpandedPlanCuotas = false;
        // Saved even while editing an existing credit, so it also becomes the default for the next
        // new credit.
        Preferences.Set(PreOmitirSabadosCreditoDiario, value);
        ActualizarResumenCredito();
        RefrescarFestivosTrasCambioSabadosDomingos();
    }

    partial void OnOmitirDomingosChanged(bool value)
    {
        IsExpandedPlanCuotas = false;
        // Same as the Saturday handler: the choice is saved for future credits, then the summary
        // and holidays are refreshed.
        Preferences.Set(PreOmitirDomingosCreditoDiario, value);
        ActualizarResumenCredito();
        RefrescarFestivosTrasCambioSabadosDomingos();
    }
}
