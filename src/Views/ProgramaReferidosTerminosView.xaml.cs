/*
 * Sets the view model passed to the constructor as the binding context once the XAML is loaded.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ProgramaReferidosTerminosView : ContentPage
{
    public ProgramaReferidosTerminosView(ProgramaReferidosTerminosViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
