using Microsoft.Maui.Controls;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptCarteraVencidaView : ContentPage
{
    public RptCarteraVencidaView()
    {
        // Compiled bindings expect a RptCarteraVencidaViewModel BindingContext; this page never
        // assigns one.
        InitializeComponent();
    }
}
