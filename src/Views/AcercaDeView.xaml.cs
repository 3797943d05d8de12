/*
 * Builds the XAML-defined page, then binds its controls to the supplied view model.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views
{
    public partial class AcercaDeView : ContentPage
    {
        public AcercaDeView(AcercaDeViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }
    }
}
