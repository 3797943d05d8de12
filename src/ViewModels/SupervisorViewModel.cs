/*
 * Drives a create-or-edit form for a supervisor account tied to the logged-in boss. Navigation may
 * hand in an existing SupervisorModel; ComandoInicial then sets the title and button text and,
 * when editing, copies its fields into the bound properties through CargarCampos.
 * CrearActualizarSupervisor checks the fields in order and stops with an alert at the first
 * failure. It then asks SupervisorService whether the prefixed username is taken, sends a model
 * with a hashed password, and goes back one page on success. An id of 0 marks a new supervisor
 * throughout.
 */
using System;
using JALRONO.Resources.Languages;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Models;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace JALRONO.ViewModels;

[QueryProperty("Supervisor", "miSupervisor")]
public partial class SupervisorViewModel:BaseViewModel
{

    #region Atributos
    /// <summary>
    /// Null means a new supervisor. Otherwise its IdSupervisor is reused, so saving updates that
    /// record instead of creating one.
    /// </summary>
    [ObservableProperty]
    SupervisorModel supervisor;

    [ObservableProperty]
    string nombreSupervisor;

    [ObservableProperty]
    string usuarioApp;

    [ObservableProperty]
    string passwordApp;

    [ObservableProperty]
    string textoBoton;

    /// <summary>
    /// Starts true, so a new supervisor is saved with access "Y" unless the switch is turned off.
    /// </summary>
    [ObservableProperty]
    bool tieneAcceso = true;
    #endregion


    #region Propiedades
    SupervisorService _supervisorService;

    #endregion

    #region Constructor

    public SupervisorViewModel(SupervisorService supervisorService)
    {
        _supervisorService = supervisorService;
        // Gives the button its text before ComandoInicial runs.
        TextoBoton = AppResources.Guardar;
    }
    #endregion

    #region Comandos
    [RelayCommand]
    async Task ComandoInicial()
    {
        try
        {


            // Only the edit branch loads fields, and it leaves the password empty, so an edit must
            // type a password again to pass validation.
            if (Supervisor == null)
            {
                Title = AppResources.Nuevo_supervisor;
                TextoBoton = AppResources.Guardar;
            }
            else
            {
                Title = AppResources.Actualizar_supervisor;
                TextoBoton = AppResources.Guardar_cambios;

                CargarCampos();
            }
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }


    [RelayCommand]
    async Task CrearActualizarSupervisor()
    {
        try
        {
            if (string.IsNullOrEmpty(NombreSupervisor))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido,
                      AppResources.Debes_ingresar_el_nombre_del_supervisor, RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(UsuarioApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido,
                   AppResources.Debes_ingresar_el_usuario_para_el_supervisor, RxAlertType.Success);
                return;
            }

            // Counts only the typed part, before the prefix is added: "ana1" is refused, while
            // "ana01" passes and is stored as "svr_ana01".
            if (UsuarioApp.Length<5)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido,
                   AppResources.ElUsuarioDebeTenerMínimo5Caracteres, RxAlertType.Success);
                return;
            }

            if (string.IsNullOrEmpty(PasswordApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido,
                       AppResources.Debes_ingresar_una_contraseña_para_el_usuario_del_supervisor, RxAlertType.Success);
                return; 
            }


            // Needs a lowercase letter, an uppercase letter, a digit and one of @#$%&*!?.- with at
            // least eight characters from that set. For example, "Abcdef1!" passes and "abcdef1!"
            // fails for lack of an uppercase letter.
            Regex regex = new Regex(@"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@#$%&*!?.-])[A-Za-z\d@#$%&*!?.-]{8,}");
            if (!regex.IsMatch(PasswordApp))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido,
                    "Nos importa mucho la seguridad de tu información, por eso la contraseña que vas a crear debe cumplir con las siguientes características:\n\n-" +
                    "Por lo menos 8 caracteres\n\n-" + "Contener números y letras\n\n-" + "Por lo menos una letra mayúscula\n\n-" + "Contener alguno de los siguientes caracteres especiales @#$%&*!?-."
                    , RxAlertType.Success);
                return;
            }


            // Empty when no boss code is stored. The same key fills CodigoJefe in the model below.
            string _codUser = Preferences.Get("PreCodUsuarioLogueado", "");
            // The lookup uses the prefixed name, the form that is stored. A name held by another
            // boss's supervisor is refused. One owned by the logged-in boss passes only when it is
            // the supervisor being edited, so an edit can keep its own username.
            var busSup = await _supervisorService.ObtenerSupervisorPorUsuario("svr_" + UsuarioApp);
            if (busSup.Success && busSup.Data != null && (busSup.Data.CodigoJefe != _codUser
                || busSup.Data.IdSupervisor != (Supervisor != null ? Supervisor.IdSupervisor : 0)))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta, "El usuario que ingresaste para este supervisor no está permitido, por favor ingresa otro diferente. También puedes comunicate con nuestro personal de soporte técnico al WhatsApp " + Preferences.Get("PreLineaSoporte", "") + " o al correo contacto@example.com para resolver tu inconveniente.", RxAlertType.Success);
                return;
            }

            Utilidades _util = new Utilidades();
            // Only the value from GetSha256 goes into the model, never the typed password.
            string hashPassword = _util.GetSha256(PasswordApp);


            // FechaCorte is midnight at the start of the day seven days ahead, whatever the time
            // of creation.
            SupervisorModel objSup = new SupervisorModel()
            {
                IdSupervisor = Supervisor != null ? Supervisor.IdSupervisor : 0,
                NombreSupervisor = NombreSupervisor,
                UsuarioApp = "svr_" + UsuarioApp,
                PasswordApp = hashPassword,
                TieneAcceso = TieneAcceso == true ? "Y" : "N",
                CodigoJefe = Preferences.Get("PreCodUsuarioLogueado", ""),
                FechaCreacion = DateTime.Now,
                FechaCorte = DateTime.Now.AddDays(7).Date,
            };

            var resCreacionSup = await _supervisorService.CrearActualizarSupervisor(objSup);
            // The service message is shown on success and on failure alike. On failure the method
            // returns with the fields kept, so they can be corrected.
            await RxAlertHelper.ShowAlertAsync("Registro",
                           resCreacionSup.Message, RxAlertType.Success);
            if (!resCreacionSup.Success)
                return;

            NombreSupervisor = string.Empty;
            UsuarioApp = string.Empty;
            PasswordApp = string.Empty;

            // Reached only after a successful save, so the user goes back to the previous page.
            await Shell.Current.GoToAsync("..");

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
        NombreSupervisor = Supervisor.NombreSupervisor;
        // Drops the first four characters, the "svr_" prefix added on save, so "svr_ana01" shows
        // as "ana01" and is prefixed again when saved.
        UsuarioApp = Supervisor.UsuarioApp.Substring(4);
        TieneAcceso = Supervisor.TieneAcceso == "Y" ? true : false;
    }
    #endregion
}
