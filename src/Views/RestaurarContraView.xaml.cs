/*
 * Page that builds its XAML layout, then binds to the supplied view model.
 */
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RestaurarContraView : ContentPage
{
	public RestaurarContraView(RestaurarContraViewModel vm)
	{
		InitializeComponent();
		// Set after InitializeComponent so the XAML bindings resolve against this view model.
		BindingContext = vm;
	}
}
