/*
 * Lets the logged-in user set a new password. The command validates the entry and its confirmation
 * and then asks the user to confirm. It sends a UsuarioModel through UsuarioService that carries
 * the stored user id, the user code and the value from utilidades.GetSha256 for the trimmed
 * password, then ends the session. A failed check shows an alert and returns without calling the
 * service. After a successful update it clears all preferences except two flags, removes two
 * secure-storage keys and replaces the window's root page with a new login screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using JALRONO.Views;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JALRONO.ViewModels
{
    public partial class RestaurarContraViewModel : BaseViewModel
    {
        UsuarioService _usuarioService;
        [ObservableProperty]
        string user = Preferences.Get("PreNombreUsuario","");
        [ObservableProperty]
        string password;
        [ObservableProperty]
        string passwordConfirmation;

        public RestaurarContraViewModel(UsuarioService usuarioService)
        {
            Title = AppResources.Nueva_contraseña??"";
            _usuarioService = usuarioService;
        }

        [RelayCommand]
        async Task ActualizarfContra()
        {
            try
            {
                if (string.IsNullOrEmpty(Password))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_tu_nueva_contraseña ?? "", RxAlertType.Success);
                    return;
                }


                // Each lookahead scans the whole string for at least one lowercase letter, one
                // uppercase letter, one digit and one of @#$%&*!?.-. The trailing part requires
                // the string to start with eight or more characters from that same set. Example:
                // "Clave2024!" passes, while "clave2024!" fails because it has no uppercase
                // letter.
                Regex res = new Regex(@"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@#$%&*!?.-])[A-Za-z\d@#$%&*!?.-]{8,}");

                if (!res.IsMatch(Password))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "Nos importa mucho la seguridad de tu información, por eso la contraseña que vas a crear debe cumplir con las siguientes características:\n\n-Por lo menos 8 caracteres\n\n-Contener números y letras\n\n-Por lo menos una letra mayúscula\n\n-Contener alguno de los siguientes caracteres especiales @#$%&*!?-.\n\nSi deseas puedes contactarnos al whatsapp de soporte técnico " + Preferences.Get("PreLineaSoporte", "") + " para resolver tu inconveniente. ", RxAlertType.Success);
                    return;
                }

                if (string.IsNullOrEmpty(PasswordConfirmation))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_confirmar_tu_nueva_contraseña ?? "", RxAlertType.Success);
                    return;
                }

                if (Password.Length < 6)
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.La_contraseña_debe_tener_mínimo_6_caracteres ?? "", RxAlertType.Success);
                    return;
                }

                if (!Password.Equals(PasswordConfirmation))
                {
                    await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Las_contraseñas_deben_ser_iguales ?? "", RxAlertType.Success);
                    return;
                }

                Utilidades utilidades = new Utilidades();

                // IdUsuario falls back to the string "0" when no id is stored; only the hashed
                // value goes into the model, not the typed password.
                UsuarioModel usuario = new UsuarioModel()
                {
                    IdUsuario = Preferences.Get("PreIdUsuario", "0"),
                    CodigoUsuario = Preferences.Get("PreCodUsuarioLogueado", ""),
                    Password = utilidades.GetSha256(Password.Trim())
                };

                // The prompt comes after all validation. Answering No returns with both fields
                // still filled, so the user can try again.
                if (!await Shell.Current.DisplayAlertAsync(AppResources.Confirmación ?? "", AppResources.Realmente_deseas_cambiar_tu_contraseña ?? "", AppResources.Si ?? "", AppResources.No ?? ""))
                {
                    return;
                }

                await _usuarioService.ActualizarUsuario(usuario);
                await RxAlertHelper.ShowAlertAsync(AppResources.Cambio_de_contraseña_ ?? "", AppResources.Tu_contraseña_ha_sido_cambiada_correctamente__por_favor_recuerda_que_tu_nueva_contraseña_es_ + " " + Password, RxAlertType.Success);

                Password = string.Empty;
                PasswordConfirmation = string.Empty;

                // Conserva PreOcultarTotalClientes y TerminosAceptados después de limpiar las preferencias.
                bool ocultarTotalClientes = Preferences.Get("PreOcultarTotalClientes", false);
                bool terminosAceptados = Preferences.Get("TerminosAceptados", false);

                // Clear removes every preference, including the stored id and role. The two values
                // read above must therefore be captured first and written back afterwards.
                Preferences.Clear();
                SecureStorage.Default.Remove("PreCredencialClave");
                SecureStorage.Default.Remove("PrePasswordJefeLogueado");

                Preferences.Set("PreOcultarTotalClientes", ocultarTotalClientes);
                Preferences.Set("TerminosAceptados", terminosAceptados);

                // Replacing the root page discards the current navigation stack, so the user must
                // log in again with the new password.
                App.Current.Windows[0].Page = new NavigationPage(new LoginView(new LoginViewModel()));
            }
            catch (Exception ex)
            {
                await ManejoErrores.MostrarMensajeErrorAsync(ex);
            }

        }
    }
}
