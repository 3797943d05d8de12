/*
 * Gives the PagoView page a parameterless constructor that only builds its markup-declared
 * controls.
 */
using JALRONO.Models;
using JALRONO.ViewModels;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Popup;

namespace JALRONO.Views;

public partial class PagoView : ContentPage
{
    public PagoView()
    {
        // Creates the page's markup-declared controls; nothing else is set up here.
        InitializeComponent();
    }
}
