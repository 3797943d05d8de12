/*
 * Loads, edits, saves and resets a promissory-note template kept per user through EmpresaService.
 * CargarPlantillaPagare fills TextoPagare from the service, or from the built-in base text when
 * nothing usable comes back. GuardarPagare sends the edited text back, while RestaurarPlantilla
 * only swaps in the base text locally. All three share TextoPagare and the user code read at
 * construction, and the load and save commands raise IsBusy around their service calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Services;

namespace JALRONO.ViewModels;

public partial class ConfigurarPagareViewModel : BaseViewModel
{
    #region OBJETOS GLOBALES

    /// <summary>
    /// Injected through the constructor; both remote calls, load and save, go through it.
    /// </summary>
    private readonly EmpresaService _empresaService;
    
    [ObservableProperty]
    private string textoPagare;
    
    /// <summary>
    /// As a field initializer this is read once, when the instance is created; a missing key gives
    /// "", which is passed to the service unchanged.
    /// </summary>
    string codUser = Preferences.Get("PreCodUsuarioLogueado", "");
    
    #endregion

    public ConfigurarPagareViewModel(EmpresaService empresaService)
    {
        _empresaService = empresaService;
        
        Title = JALRONO.Resources.Languages.AppResources.ConfigurarPagare ?? "";
    }

    #region COMANDOS
    
    [RelayCommand]
    private async Task CargarPlantillaPagare()
    {
        try
        {
            IsBusy = true;

            var response = await _empresaService.ObtenerPlantillaPagare(codUser);

            // A failed response or a blank stored template falls back to the base text; a null
            // Data throws here, and the catch below does the same.
            if (response.Success && !string.IsNullOrWhiteSpace(response.Data.PlantillaPagare))
            {
                TextoPagare = response.Data.PlantillaPagare;
            }
            else
            {
                TextoPagare = ObtenerPlantillaBase();
            }
        }
        catch
        {
            // Any failure still leaves the editor holding the base text rather than empty or stale
            // content.
            TextoPagare = ObtenerPlantillaBase();
        }
        finally
        {
            // Runs on every path, so the busy indicator cannot stay on after an exception.
            IsBusy = false;
        }
    }
    
    [RelayCommand]
    private async Task GuardarPagare()
    {
        try
        {
            // Checked before IsBusy is set, so a blank template never reaches the service; the
            // early return still passes through finally.
            if (string.IsNullOrWhiteSpace(TextoPagare))
            {
                await Shell.Current.DisplayAlertAsync(
                    "Pagaré",
                    "La plantilla del pagaré no puede estar vacía.",
                    "Aceptar");

                return;
            }

            IsBusy = true;

            var response = await _empresaService.ActualizarPlantillaPagare(codUser, TextoPagare);

            if (response.Success)
            {
                await Shell.Current.DisplayAlertAsync(
                    JALRONO.Resources.Languages.AppResources.Pagaré ?? "",
                    JALRONO.Resources.Languages.AppResources.Plantilla_guardada_correctamente ?? "",
                    "Ok");
            }
            else
            {
                await Shell.Current.DisplayAlertAsync(
                    "Error",
                    JALRONO.Resources.Languages.AppResources.No_se_pudo_guardar_la_plantilla ?? "",
                    "Ok");
            }
        }
        catch (Exception ex)
        {
            // An exception shows the same message as an unsuccessful response, so the user cannot
            // tell the two apart.
            await Shell.Current.DisplayAlertAsync(
                "Error",
                JALRONO.Resources.Languages.AppResources.No_se_pudo_guardar_la_plantilla ?? "",
                "Ok");
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Returns a fixed text whose brace tokens, such as {NOMBRE_CLIENTE} and {TOTAL_PAGAR}, stay as
    /// written; nothing in this class substitutes them.
    /// </summary>
    private string ObtenerPlantillaBase()
    {
        return "PAGARÉ\r\n\r\nYo, {NOMBRE_CLIENTE}, identificado(a) con documento de identidad No. {NUMERO_DOCUMENTO_CLIENTE}, mayor de edad, con domicilio en {DIRECCION_CLIENTE}, manifiesto que me obligo de manera clara, expresa e incondicional a pagar a la orden de {NOMBRE_EMPRESA}, identificado(a) con NIT o documento No. , la suma de {TOTAL_PAGAR}.\r\nPRIMERO: El presente pagaré corresponde al crédito No. {ID_CREDITO}, otorgado el día {FECHA_CREDITO}.\r\nSEGUNDO: El deudor se compromete a cumplir con las condiciones acordadas para el pago de la obligación, incluyendo capital, intereses y demás valores derivados del crédito.\r\nTERCERO: En caso de incumplimiento en el pago de cualquiera de las obligaciones aquí contenidas, el acreedor podrá declarar vencida la totalidad de la deuda y exigir el pago inmediato del saldo pendiente.\r\nCUARTO: El deudor autoriza expresamente al acreedor para realizar las gestiones de cobro necesarias conforme a la ley.\r\nQUINTO: El presente documento presta mérito ejecutivo y podrá ser exigido judicialmente sin necesidad de requerimiento previo.\r\nPara constancia, se firma el presente documento en {DIRECCION_EMPRESA}, el día {FECHA_ACTUAL}.\r\n\r\n\r\n______________________________\r\nFirma del deudor\r\nNombre: {NOMBRE_CLIENTE}\r\nDocumento: {NUMERO_DOCUMENTO_CLIENTE}\r\nTeléfono: {TELEFONO_CLIENTE}";
    }
    [RelayCommand]
    private async Task RestaurarPlantilla()
    {
        bool confirmar = await Shell.Current.DisplayAlertAsync(
            JALRONO.Resources.Languages.AppResources.RestaurarPlantilla ?? "",
            JALRONO.Resources.Languages.AppResources.Se_reemplazará_el_texto_actual_por_la_plantilla_base_del_pagaré__Deseas_continuar_ ?? "",
            JALRONO.Resources.Languages.AppResources.Si__restaurar ?? "",
            JALRONO.Resources.Languages.AppResources.Cancelar ?? "");

        // Cancelling leaves the current text untouched.
        if (!confirmar)
            return;
        // Only the bound text changes; nothing is stored until GuardarPagare runs.
        TextoPagare = ObtenerPlantillaBase();

        await Shell.Current.DisplayAlertAsync(
            JALRONO.Resources.Languages.AppResources.Plantilla_restaurada ?? "",
            JALRONO.Resources.Languages.AppResources.La_plantilla_base_fue_restaurada_correctamente ?? "",
            JALRONO.Resources.Languages.AppResources.Aceptar ?? "");
    }
    #endregion
}
