using Microsoft.Maui.Controls;
using JALRONO.ViewModels;

namespace JALRONO.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AdministracionDeCajaView : ContentPage
{
	
}
