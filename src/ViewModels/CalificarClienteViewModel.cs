/*
 * Gives the client-rating page its localized title, or an empty one when the resource is missing.
 */
using JALRONO.Resources.Languages;

namespace JALRONO.ViewModels;

public class CalificarClienteViewModel : BaseViewModel
{
    public CalificarClienteViewModel()
    {
        Title = AppResources.CalificarCliente ?? "";
    }
}
