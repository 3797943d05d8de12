/*
 * Drives a two-step password recovery screen. SolicitarCodigo checks the user or email identifier,
 * asks UsuarioService for a recovery code and, on success, sets MostrarVerificacionCodigo so the
 * code and new-password step appears and the title switches. RestablecerPassword then validates
 * the code and new password, sends them with the same trimmed identifier, and on success replaces
 * the window's root page with the login view. CancelarVerificacion returns to the first step by
 * clearing the second-step fields while keeping the identifier.
 */
using System;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.Resources.Shared;
using JALRONO.Services;
using JALRONO.Views;

namespace JALRONO.ViewModels;

public partial class RecuperarPasswordViewModel : BaseViewModel
{
    /// <summary>
    /// RestablecerPassword reads this again, so it must still hold the value the code was requested
    /// for.
    /// </summary>
    [ObservableProperty]
    private string? identificadorInput;

    [ObservableProperty]
    private string? codigoInput;

    [ObservableProperty]
    private string? passwordNuevaInput;

    [ObservableProperty]
    private string? passwordConfirmacionInput;

    /// <summary>
    /// False shows the identifier step and true the code-and-password step; each change also
    /// updates Title through the generated change hook.
    /// </summary>
    [ObservableProperty]
    private bool mostrarVerificacionCodigo;

    private readonly UsuarioService _usuarioService;

    public RecuperarPasswordViewModel(UsuarioService usuarioService)
    {
        Title = AppResources.RecuperarContrasena ?? "";
        _usuarioService = usuarioService;
    }

    [RelayCommand]
    private void CancelarVerificacion()
    {
        CodigoInput = string.Empty;
        PasswordNuevaInput = string.Empty;
        PasswordConfirmacionInput = string.Empty;
        // Setting this back to false also restores the recovery title via
        // OnMostrarVerificacionCodigoChanged.
        MostrarVerificacionCodigo = false;
    }

    [RelayCommand]
    private async Task SolicitarCodigo()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(IdentificadorInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.DebesIngresarTuUsuarioOCorreo ?? "", RxAlertType.Warning);
                return;
            }

            DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);
            var response = await _usuarioService.SolicitarRecuperacionPassword(new SolicitarRecuperacionPasswordModel
            {
                Identificador = IdentificadorInput!.Trim()
            });
            // Hidden here so the following alert is not covered; the finally block hides it again
            // for exceptions and early returns.
            DialogService.HideLoading();

            // A null response and Success false both count as failure; the server's message is
            // shown when present, otherwise the localized fallback.
            if (response == null || !response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", response?.Message ?? AppResources.NoSePudoEnviarElCodigo ?? "", RxAlertType.Warning);
                return;
            }

            // Set only after a successful request, so the second step opens only once a code was
            // sent.
            MostrarVerificacionCodigo = true;
            await RxAlertHelper.ShowAlertAsync(AppResources.RevisaTuCorreo ?? "", response.Message, RxAlertType.Success);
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
    private async Task RestablecerPassword()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(CodigoInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.IngresaCodigoLlegoATuCorreo ?? "", RxAlertType.Warning);
                return;
            }

            if (string.IsNullOrEmpty(PasswordNuevaInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_ingresar_tu_nueva_contraseña ?? "", RxAlertType.Warning);
                return;
            }

            // The lookaheads demand at least one lowercase letter, one uppercase letter, one digit
            // and one of @#$%&*!?.- anywhere, and the string must begin with at least eight
            // characters from those sets. For example, "Abcdef1!" passes, while "abcdef1!" fails
            // for lack of an uppercase letter.
            var regex = new Regex(@"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@#$%&*!?.-])[A-Za-z\d@#$%&*!?.-]{8,}");
            if (!regex.IsMatch(PasswordNuevaInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "",
                    $"{AppResources.Nos_importa_mucho_la_seguridad_de_tu_información__por_eso_la_contraseña_que_vas_a_crear_debe_cumplir_con_las_siguientes_características_}\n\n" +
                    $"{AppResources.Por_lo_menos_una_letra_mayúscula}\n\n" +
                    $"{AppResources.Contener_números_y_letras}\n\n" +
                    $"{AppResources.Por_lo_menos_8_caracteres}\n\n" +
                    $"{AppResources.Contener_alguno_de_los_siguientes_caracteres_especiales} @#$%&*!?-."
                    , RxAlertType.Warning);
                return;
            }

            if (string.IsNullOrEmpty(PasswordConfirmacionInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.CampoRequerido ?? "", AppResources.Debes_confirmar_tu_nueva_contraseña ?? "", RxAlertType.Warning);
                return;
            }

            // String.Equals here is an ordinal, case-sensitive comparison of the untrimmed values.
            if (!PasswordNuevaInput.Equals(PasswordConfirmacionInput))
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", AppResources.Las_contraseñas_deben_ser_iguales ?? "", RxAlertType.Warning);
                return;
            }

            DialogService.ShowLoading(AppResources.Procesando__un_momento_por_favor ?? "", false);

            var utilidades = new Utilidades();
            // Both password fields come from the trimmed input: one is the digest from
            // Utilidades.GetSha256, the other the plain text.
            var response = await _usuarioService.RestablecerPassword(new RestablecerPasswordModel
            {
                Identificador = IdentificadorInput!.Trim(),
                Codigo = CodigoInput!.Trim(),
                PasswordNueva = utilidades.GetSha256(PasswordNuevaInput!.Trim()),
                PasswordPlano = PasswordNuevaInput!.Trim()
            });
            DialogService.HideLoading();

            if (response == null || !response.Success)
            {
                await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", response?.Message ?? AppResources.NoSePudoRestablecerLaContrasena ?? "", RxAlertType.Warning);
                return;
            }

            await RxAlertHelper.ShowAlertAsync(AppResources.ContrasenaRestablecida ?? "", AppResources.YaPuedesIniciarSesionConTuNuevaContrasena ?? "", RxAlertType.Success);
            // A fresh NavigationPage as the first window's root discards the recovery screen, so
            // back navigation cannot return to it.
            Application.Current!.Windows[0].Page = new NavigationPage(new LoginView(new LoginViewModel()));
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

    /// <summary>
    /// Generated hook that runs whenever MostrarVerificacionCodigo changes, choosing the recovery
    /// title for the first step and the reset title for the second.
    /// </summary>
    partial void OnMostrarVerificacionCodigoChanged(bool value)
    {
        Title = !value ? AppResources.RecuperarContrasena ?? "" : AppResources.RestablecerContrasena ?? "";
    }
}
