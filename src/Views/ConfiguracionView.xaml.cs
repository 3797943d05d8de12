/*
 * Loads the page's XAML layout, then binds it to the view model passed in by the caller.
 */
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ConfiguracionView : ContentPage
{
    public ConfiguracionView(ConfiguracionViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
