/*
 * Builds the overdue-portfolio page. The constructor creates its view model, makes it the binding
 * context, styles six aging-bucket charts and starts loading data once the page is loaded. Each
 * chart gets a transposed column series that reads bucket names and gross amounts from the bound
 * items, with a tooltip and an amount label on each bar. The "see all" handler reads and clears
 * the view model's selected client, then navigates to the detail page with the calendar, the
 * button's section and that client.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using JALRONO.Services;
using JALRONO.ViewModels;
using JALRONO.Models;
using System.Collections.Generic;


namespace JALRONO.Views;

/// <summary>
/// Vista de Cartera Vencida.
/// - Configura los charts por antigüedad con TooltipBehavior y etiquetas de importe.
/// - Botón "Ver Todo" por sección: navega al detalle de la sección.
/// </summary>
public partial class RptCarteraVencidaView : ContentPage
{
    private readonly RptCarteraVencidaViewModel _vm;

    public RptCarteraVencidaView()
    {
        InitializeComponent();

        _vm = new RptCarteraVencidaViewModel();
        BindingContext = _vm;

        ConfigurarCharts();
        // The handler runs on every Loaded event, so the data is fetched again each time the page
        // is loaded.
        this.Loaded += async (_, _) => await _vm.CargarAsync();
    }

    private void ConfigurarCharts()
    {
        AsignarDatos(CartD31_60, g => g.Descargar31_60);
        AsignarDatos(CartD61_90, g => g.Descargar61_90);
        AsignarDatos(CartD91_120, g => g.Descargar91_120);
        AsignarDatos(CartD121_180, g => g.Descargar121_180);
        AsignarDatos(CartDMas180, g => g.Descargar181_365);
        AsignarDatos(CartDMasAnio, g => g.CarteraMayorAnio);
    }

    private void AsignarDatos(Syncfusion.Maui.Charts.SfCartesianChart chart, Func<Models.RptCarteraVencidaGrupoModel, decimal> selector)
    {
        chart.TooltipBehavior = new Syncfusion.Maui.Charts.ChartTooltipBehavior
        {
            Background = new SolidColorBrush(Color.FromArgb("#C8DADADA")),
            TextColor = Color.FromArgb("#000000")
        };
        
        // Transposing swaps the axes, so the columns are drawn as horizontal bars with the group
        // names on the vertical axis.
        chart.IsTransposed = true;

        // Palette brushes are applied to data points in order and then repeat, so a fifth bar
        // reuses the first brush.
        chart.Series.Add(new Syncfusion.Maui.Charts.ColumnSeries
        {
            PaletteBrushes = new List<Brush>
            {
                new SolidColorBrush(Color.FromArgb("#C8DADADA")),
                new SolidColorBrush(Color.FromArgb("#179548")),
                new SolidColorBrush(Color.FromArgb("#0CC0DF")),
                new SolidColorBrush(Color.FromArgb("#687977")),
            },
            XBindingPath = nameof(RptCarteraVencidaGrupoModel.CarteraGrupo),
            YBindingPath = nameof(RptCarteraVencidaGrupoModel.ImporteBrutoGrupo),
            Opacity = 0.65,
            EnableAnimation = true,
            Width = 0.5,
            EnableTooltip = true,
            TooltipTemplate = new DataTemplate(() =>
            {
                var lbl = new Label { Padding = new Thickness(5), FontSize = 11, FontFamily ="FontRobotoRegular" };
                lbl.SetBinding(Label.TextProperty, new Binding("Item.CarteraGrupo", stringFormat: "{0}"));
                return lbl;
            }),
            ShowDataLabels = true,
            DataLabelSettings = new Syncfusion.Maui.Charts.CartesianDataLabelSettings
            {
                LabelPlacement = Syncfusion.Maui.Charts.DataLabelPlacement.Inner
            },
            LabelTemplate = new DataTemplate(() =>
            {
                var lbl = new Label { FontSize = 13, FontFamily = "FontRobotoRegular" };
                // N0 rounds to whole units and adds group separators, so 1234567.6 shows as
                // "$1,234,568" under an en-US culture.
                lbl.SetBinding(Label.TextProperty, new Binding("Item.ImporteBrutoGrupo", stringFormat: "${0:N0}"));
                return lbl;
            })
        });
    }

    /// <summary>
    /// Abre el DetallePrincipalView con la sección seleccionada y el filtro por cliente
    /// si el usuario hizo Long-Press en una barra del chart.
    /// </summary>
    private async void OnBtnVerTodoClicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;

        // Long-Press en barra → pasar el cliente como filtro al detalle
        var clienteFiltro = _vm.ClienteSeleccionado;
        // The client is read into a local first, so clearing the selection does not change the
        // value sent to the detail page.
        _vm.LimpiarSeleccion();

        var nav = new Dictionary<string, object?>
        {
            ["calendario"] = _vm.Calendario,
            ["seccion"] = btn.CommandParameter
        };
        // A blank selection leaves the key out entirely, so the detail page gets no cliente
        // parameter rather than an empty one.
        if (!string.IsNullOrWhiteSpace(clienteFiltro))
            nav["cliente"] = clienteFiltro;

        // The route name is the type name, so navigation depends on a route registered under
        // exactly that string.
        await Shell.Current.GoToAsync(nameof(JALRONO.Views.DetallePrincipalView), nav);
    }
}
