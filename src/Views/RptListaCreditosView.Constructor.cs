/*
 * Loads the page's markup, then binds it to the supplied view model.
 */
using Microsoft.Maui.Controls;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptListaCreditosView : ContentPage
{
    public RptListaCreditosView(RptListaCreditosViewModel viewModel)
    {
        InitializeComponent();

        // Markup bindings on this page resolve against this view model.
        BindingContext = viewModel;
    }
}
