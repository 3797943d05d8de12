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
}
