/*
 * Page whose XAML bindings resolve against the injected view model.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class CalificarClienteView : ContentPage
{
	public CalificarClienteView(CalificarClienteViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
	}
}
