/*
 * Backs a form that creates or edits a collector record. The shell passes an existing
 * CobradorModel through the "miCobrador" query parameter, and ComandoInicial then switches the
 * title and button text to edit mode and copies the record into the bindable fields.
 * CrearActualizarCobrador checks those fields in order and stops at the first failure with an
 * alert. It then refuses a user name owned by another boss, hashes the password and sends one
 * model to CobradorService. On success it clears the form and navigates back; any exception along
 * the way is shown through ManejoErrores.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using System;
using System.Text.RegularExpressions;

namespace JALRONO.ViewModels;

[QueryProperty(nameof(Cobrador), "miCobrador")]
public partial class CobradorViewModel : BaseViewModel
{
    #region Atributos

    /// <summary>
    /// Starts as true so a new collector begins with access; CargarCampos overwrites it from the
    /// record's "Y"/"N" flag.
    /// </summary>
    [ObservableProperty]
    public partial bool TieneAcceso { get; set; } = true;

    /// <summary>
    /// Set by the shell from the "miCobrador" query parameter; null means the form is creating a
    /// new collector rather than editing one.
    /// </summary>
    [ObservableProperty]
    public partial CobradorModel? Cobrador { get; set; }

    [ObservableProperty]
    public partial string NombreCobrador { get; set; } = null!;

    [ObservableProperty]
    public partial string UsuarioApp { get; set; } = null!;

    [ObservableProperty]
    public partial string PasswordApp { get; set; } = null!;

    [ObservableProperty]
    public partial string PorcentajeComision { get; set; } = null!;

    [ObservableProperty]
    public partial string NumeroContacto { get; set; } = null!;

    [ObservableProperty]
    public partial string ValorMaximoPrestamo { get; set; } = null!;

    [ObservableProperty]
    public partial string PorcentajeInteres { get; set; } = null!;

    [ObservableProperty]
    public partial bool ModificaCliente { get; set; }

    [ObservableProperty]
    public partial bool EliminaPagosDiaActual { get; set; }

    [ObservableProperty]
    public partial bool RegistraGastos { get; set; }

    [ObservableProperty]
    public partial string TextoBoton { get; set; } = null!;
    
    #endregion

    /// <summary>
    /// Assigned once in the constructor and used both for the user-name lookup and for the save
    /// call.
    /// </summary>
    CobradorService _cobradorService = null!;

    public CobradorViewModel(CobradorService cobradorService)
    {
        _cobradorService = cobradorService;
        // Create-mode texts are set here so the page has them even before ComandoInicial runs.
        Title = AppResources.Nuevo_cobrador ?? ""; ;
        TextoBoton = AppResources.Guardar ?? ""; ;
    }

    [RelayCommand]
    async Task ComandoInicial()
    {
        try
        {
            if (Cobrador == null)
            {
                Title = AppResources.Nuevo_cobrador ?? ""; ;
                TextoBoton = AppResources.Guardar ?? ""; ;
            }
            else
            {
                Title = AppResources.Actualizar_cobrador ?? ""; ;
                TextoBoton = AppResources.Guardar_cambios ?? ""; ;
                CargarCampos();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    [RelayCommand]
    async Task CrearActualizarCobrador()
    {
        try
        {
            if (string.IsNullOrEmpty(NombreCobrador))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_el_nombre_del_cobrador ?? "", RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(UsuarioApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_el_usuario_para_el_cobrador ?? "", RxAlertType.Success);
                return;
            }

            if (UsuarioApp.Length < 5)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.ElUsuarioDebeTenerMínimo5Caracteres ?? "", RxAlertType.Success);
                return;
            }

            // CargarCampos never loads a password, so editing an existing collector also requires
            // typing a password here.
            if (string.IsNullOrEmpty(PasswordApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_una_contraseña_para_el_usuario_del_cobrador ?? "", RxAlertType.Success);
                return;
            }

            // The lookaheads require at least one lowercase letter, one uppercase letter, one
            // digit and one of @#$%&*!?.-, plus a run of at least 8 characters from those sets at
            // the start. "Clave2024!" matches; "clave2024!" fails because it has no uppercase
            // letter.
            string pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@#$%&*!?.-])[A-Za-z\d@#$%&*!?.-]{8,}";
            Regex regex = new Regex(pattern);
            if (!regex.IsMatch(PasswordApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", "Nos importa mucho la seguridad de tu información, por eso la contraseña que vas a crear debe cumplir con las siguientes características:\n\n-Por lo menos 8 caracteres\n\n-Contener números y letras\n\n-Por lo menos una letra mayúscula\n\n-Contener alguno de los siguientes caracteres especiales @#$%&*!?-." , RxAlertType.Success);
                return;
            }

            // Code of the logged-in user from preferences, or an empty string if none is stored.
            string _codUser = Preferences.Get("PreCodUsuarioLogueado", "");

            // A match owned by the logged-in user passes, which lets an edit keep its own user
            // name. When the lookup reports no success, saving simply continues.
            var res = await _cobradorService.ObtenerCobradorPorUsuario(UsuarioApp);

            if (res.Success)
            {
                if(res.Data.CodigoJefe != _codUser)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "El usuario que ingresaste para este cobrador no está permitido, por favor ingresa otro diferente. También puedes comunicate con nuestro personal de soporte técnico al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo contacto@empresa.example para resolver tu inconveniente.", RxAlertType.Success);
                    return;
                }
            }

            // The model receives only the SHA-256 digest from GetSha256, never the typed password.
            var utilidades = new Utilidades();
            var hashedPassword = utilidades.GetSha256(PasswordApp);

            // IdCobrador 0 marks a new record, and the booleans become "Y"/"N". A non-numeric
            // commission such as "10%" makes int.Parse throw, which lands in the catch, so nothing
            // is saved. Empty loan limit and interest are sent as null, and FechaCorte is the
            // current time plus 7 days.
            CobradorModel newCobrador = new CobradorModel
            {
                IdCobrador = Cobrador != null ? Cobrador.IdCobrador! : 0,
                NombreCobrador = NombreCobrador,
                UsuarioApp = UsuarioApp,
                PasswordApp = hashedPassword,
                TieneAcceso = TieneAcceso ? "Y" : "N",
                EditaCliente = ModificaCliente ? "Y" : "N",
                EliminaPagosDiaActual = EliminaPagosDiaActual ? "Y" : "N",
                RegistraGastos = RegistraGastos ? "Y" : "N",
                NumeroContactoCobrador = NumeroContacto,
                PorcentajeComision = string.IsNullOrEmpty(PorcentajeComision) ? 0 : int.Parse(PorcentajeComision),
                ValorMaximoPrestamo = string.IsNullOrEmpty(ValorMaximoPrestamo) ? null : ValorMaximoPrestamo,
                PorcentajeInteres = string.IsNullOrEmpty(PorcentajeInteres) ? null : PorcentajeInteres,
                CodigoJefe = Preferences.Get("PreCodUsuarioLogueado", ""),
                FechaCreacion = DateTime.Now,
                FechaCorte = DateTime.Now.AddDays(7),
            };

            var response = await _cobradorService.CrearActualizarCobrador(newCobrador);
            // On failure the service message is shown and the fields keep their values so the user
            // can correct them.
            if (!response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", response.Message, RxAlertType.Success);
                return;
            }
            await RxAlertHelper.ShowAlertAsync("Registro", response.Message, RxAlertType.Success);
            // Navigation back happens only after the service call returns success without throwing.
            NombreCobrador = string.Empty;
            UsuarioApp = string.Empty;
            PasswordApp = string.Empty;
            PorcentajeComision = string.Empty;
            ValorMaximoPrestamo = string.Empty;
            NumeroContacto = string.Empty;
            // ".." pops back to the previous page in the Shell navigation stack.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }


    /// <summary>
    /// Requires Cobrador to be non-null; it is only called from the edit branch of ComandoInicial.
    /// Each flag maps "Y" to true and any other value, including null, to false.
    /// </summary>
    void CargarCampos()
    {
        NombreCobrador = Cobrador!.NombreCobrador;
        UsuarioApp = Cobrador.UsuarioApp;
        PorcentajeComision = Cobrador.PorcentajeComision.ToString();
        NumeroContacto = Cobrador.NumeroContactoCobrador;
        ValorMaximoPrestamo = Cobrador.ValorMaximoPrestamo;
        PorcentajeInteres = Cobrador.PorcentajeInteres;
        ModificaCliente = Cobrador.EditaCliente == "Y"? true : false;
        EliminaPagosDiaActual = Cobrador.EliminaPagosDiaActual == "Y"? true : false;
        RegistraGastos = Cobrador.RegistraGastos == "Y" ? true : false;
        TieneAcceso = Cobrador.TieneAcceso == "Y" ? true : false;
    }
}
