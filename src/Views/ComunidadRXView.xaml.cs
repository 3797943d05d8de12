using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ComunidadRXView : ContentPage
{
    public ComunidadRXView(ComunidadRXViewModel vm)
    {
        InitializeComponent();
        // The view model fills its links in its constructor; there is no start-up command.
        BindingContext = vm;
    }
}
