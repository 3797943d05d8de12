/*
 * Sets the page title from localized resources and provides a bindable command that navigates to
 * the ConfigurarPagareView route.
 */
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using JALRONO.Helpers;

namespace JALRONO.ViewModels;

public partial class DocumentosViewModel : BaseViewModel
{
    public DocumentosViewModel()
    {
        // Falls back to an empty string when the resource lookup yields null, so Title is never
        // null.
        Title = Resources.Languages.AppResources.Documentos ?? "";
    }

    /// <summary>
    /// The toolkit generates an IrConfigurarPagareCommand property from this method for view
    /// binding.
    /// </summary>
    [RelayCommand]
    private async Task IrConfigurarPagare()
    {
        // Navega a la nueva página. 
        await Shell.Current.GoToAsync(nameof(Views.ConfigurarPagareView));
    }
}
