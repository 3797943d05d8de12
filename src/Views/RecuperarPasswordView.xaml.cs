/*
 * Binds the injected view model as the page's context once the XAML components are initialized.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RecuperarPasswordView : ContentPage
{
    public RecuperarPasswordView(RecuperarPasswordViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
