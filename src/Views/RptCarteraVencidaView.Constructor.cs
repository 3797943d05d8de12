/*
 * Builds the page from its generated layout, then binds it to its own new view model.
 */
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.ListView.Helpers;
using JALRONO.Models;
using JALRONO.ViewModels;
using Microsoft.Maui.ApplicationModel;

namespace JALRONO.Views;

public partial class RptCarteraVencidaView : ContentPage
{
    public RptCarteraVencidaView()
    {
        InitializeComponent();
        // Done after InitializeComponent, once the layout's bindings exist.
        BindingContext = new RptCarteraVencidaViewModel();
    }
}
