using CommunityToolkit.Mvvm.Input;
using JALRONO.Resources.Languages;

namespace JALRONO.ViewModels;
public partial class AcercaDeViewModel : BaseViewModel
{
    [ObservableProperty]
    public partial string? VersionName { get; set; }

    public AcercaDeViewModel()
    {
        // Empty-string fallbacks keep the title and version non-null for bindings.
        Title = AppResources.AcercaDe ?? "";
        VersionName = VersionTracking.CurrentVersion ?? "";
    }

    // Support's WhatsApp line, opened as the login screen opens it.
    [RelayCommand]
    private async Task IrSoporte() => await Launcher.OpenAsync("https://wa.me/" + Preferences.Get("PreLineaSoporte", ""));

    // The app's terms page, pushed as the login screen pushes it.
    [RelayCommand]
    private async Task IrTerminos() => await Shell.Current.Navigation.PushAsync(new TerminosYCondicionesView(new TerminosYCondicionesViewModel()));

    // The app has no privacy page of its own: its terms hold the personal-data clause ("4. Datos personales").
    [RelayCommand]
    private Task IrPrivacidad() => IrTerminos();
}
