/*
 * Builds the settings menu. Each command sends the Shell to one settings page, using the view's
 * class name as the route. The stored login role decides what the user may reach: it is read from
 * Preferences in the constructor to set IsVisible, and read again each time the documents command
 * runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;

namespace JALRONO.ViewModels;

public partial class ConfiguracionViewModel : BaseViewModel
{
    /// <summary>
    /// Starts true and only ValidarRol ever changes it, turning it off for any role other than
    /// "Jefe".
    /// </summary>
    [ObservableProperty]
    bool isVisible = true;
    public ConfiguracionViewModel()
    {
        Title = JALRONO.Resources.Languages.AppResources.Configuraciones ?? ""; 
        ValidarRol();
    }

    [RelayCommand]
    private async Task IrPerfil()
    {
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.PerfilView));
    }
    
    [RelayCommand]
    private async Task IrSeguridad()
    {
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.RestaurarContraView));
    }                              
    
    [RelayCommand]
    private async Task IrEmpresa()
    {
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.EmpresaView));
    }
    
    [RelayCommand]
    private async Task IrConfiguraciones()
    {
        // On Windows this shows an info alert and returns without navigating; every other platform
        // opens the page.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            await RxAlertHelper.ShowAlertAsync(JALRONO.Resources.Languages.AppResources.Información, "Actualmente esta funcionalidad solo está disponible para Android", RxAlertType.Info);
            return;
        }
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.ConfiguracionesView));
    }
    [RelayCommand]
    private async Task IrPorcentajeInteresMora()
    {
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.PorcentajeInteresMoraView));
    }
    [RelayCommand]
    private async Task IrAcercaDe()
    {
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.AcercaDeView));
    }
    [RelayCommand]
    private async Task IrDocumentos()
    {
        // The role is read fresh on each call, so a role stored after construction applies here; a
        // missing key yields "" and is refused.
        var rolUsuario = Preferences.Get("PreRolLogueado", "");

        if (rolUsuario != "Jefe")
        {
            await RxAlertHelper.ShowAlertAsync(JALRONO.Resources.Languages.AppResources.Acceso_Restringido_ ?? "", JALRONO.Resources.Languages.AppResources.No_tienes_permiso_para_usar_esta_funcionalidad ?? "", RxAlertType.Success);
            return;
        }
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.DocumentosView));
    }

    /// <summary>
    /// Called once from the constructor, so IsVisible does not follow later role changes; the
    /// comparison is exact, so "jefe" also hides.
    /// </summary>
    private void ValidarRol()
    {
        var rolUsuario = Preferences.Get("PreRolLogueado", "");

        if (rolUsuario != "Jefe")
        {                
            IsVisible = false;
        }
    }
}
