/*
 * Builds the payments report page entirely in code and binds every control to the view model
 * passed to the constructor. A collapsible filter card offers period chips, date range, collector
 * choice and search. A results list fills the middle row, and a footer holds totals, a map button
 * and an export button. Theme-dependent colors come from light/dark bindings, and named styles are
 * looked up first in the page resources, then in the application resources.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;
using Syncfusion.Maui.Inputs;

namespace JALRONO.Views;

public partial class RptListaPagosView : ContentPage
{
    /// <summary>
    /// Kept so OnAppearing can run the initial command.
    /// </summary>
    readonly RptListaPagosViewModel _viewModel;

    public RptListaPagosView(RptListaPagosViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        // Bindings created in InitializeComponent resolve against this context once it is
        // assigned.
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs every time the page appears, not only on first display.
        _viewModel.ComandoInicialCommand.Execute(null);
    }

    /// <summary>
    /// Rows 0 to 3 hold the title, the filter card, the list with the busy indicator overlaid on
    /// it, and the footer.
    /// </summary>
    private void InitializeComponent()
    {
        SetBinding(BackgroundColorProperty, TemaBinding(this, BackgroundColorProperty, "#F3F4F6", "#111214"));

        var paletaCard = CrearPaletaCard("CardStyle");
        Resources.Add("ReportePaletaCard", paletaCard);
        var paletaStatsCard = CrearPaletaCard("ReporteStatsCard");
        Resources.Add("ReportePaletaStatsCard", paletaStatsCard);
        var paletaResultadoCard = CrearPaletaCard("ReporteResultadoCard");
        Resources.Add("ReporteResultadoPaletaCard", paletaResultadoCard);

        Shell.SetTitleView(this, new Image
        {
            Source = ImageSource.FromFile("logorxblanco.png"),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit
        });

        var raiz = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto))
        };

        var titulo = new Label();
        titulo.SetBinding(Label.TextProperty, new Binding(nameof(RptListaPagosViewModel.Title)));
        titulo.Style = (Style)BuscarRecurso("LabelTituloNGX");
        raiz.Children.Add(titulo);

        var indicador = new ActivityIndicator();
        Grid.SetRow(indicador, 2);
        indicador.Style = (Style)BuscarRecurso("ActivityIndicatorNGX");
        indicador.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
        raiz.Children.Add(indicador);

        var tarjetaFiltro = new Border();
        Grid.SetRow(tarjetaFiltro, 1);
        tarjetaFiltro.Style = paletaCard;
        tarjetaFiltro.Margin = new Thickness(10, 10, 10, 5);
        tarjetaFiltro.VerticalOptions = LayoutOptions.Start;

        var contenidoFiltro = new VerticalStackLayout { Spacing = 8 };

        var encabezado = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            AutomationId = "RptFiltroHeader"
        };
        var toque = new TapGestureRecognizer();
        toque.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ToggleFiltroCommand"));
        encabezado.GestureRecognizers.Add(toque);

        var filtros = new Label { Text = AppResources.Reportes_Filtros };
        Grid.SetColumn(filtros, 0);
        filtros.Style = (Style)BuscarRecurso("ReporteSeccionEyebrow");
        filtros.VerticalOptions = LayoutOptions.Center;
        filtros.VerticalTextAlignment = TextAlignment.Center;
        filtros.Margin = new Thickness(0);
        encabezado.Children.Add(filtros);

        var periodoTexto = new Label();
        Grid.SetColumn(periodoTexto, 1);
        periodoTexto.SetBinding(Label.TextProperty, new Binding("PeriodoTexto"));
        periodoTexto.Style = (Style)BuscarRecurso("ReporteCardSubtitulo");
        periodoTexto.Margin = new Thickness(8, 0, 0, 0);
        periodoTexto.VerticalOptions = LayoutOptions.Center;
        periodoTexto.VerticalTextAlignment = TextAlignment.Center;
        periodoTexto.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFiltroColapsado"));
        encabezado.Children.Add(periodoTexto);

        var chevron = new Label();
        Grid.SetColumn(chevron, 2);
        chevron.Style = (Style)BuscarRecurso("ReporteChevron");
        chevron.AutomationId = "RptFiltroChevron";
        chevron.VerticalOptions = LayoutOptions.Center;
        chevron.Margin = new Thickness(4, 0, 4, 0);
        chevron.Rotation = 90;
        var expandido = new DataTrigger(typeof(Label)) { Binding = new Binding("IsFiltroExpandido"), Value = "True" };
        expandido.Setters.Add(new Setter { Property = VisualElement.RotationProperty, Value = 270d });
        chevron.Triggers.Add(expandido);
        encabezado.Children.Add(chevron);

        contenidoFiltro.Children.Add(encabezado);

        var cuerpoFiltro = new VerticalStackLayout { Spacing = 12 };
        cuerpoFiltro.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFiltroExpandido"));

        var periodos = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start,
            AlignItems = FlexAlignItems.Center
        };
        periodos.Children.Add(CrearChipPeriodo(AppResources.Reportes_Periodo_Hoy, "Hoy"));
        periodos.Children.Add(CrearChipPeriodo(AppResources.Reportes_Periodo_Semana, "Semana"));
        periodos.Children.Add(CrearChipPeriodo(AppResources.Reportes_Periodo_Mes, "Mes"));
        periodos.Children.Add(CrearChipPeriodo(AppResources.Reportes_Periodo_Personalizado, "Personalizado"));
        cuerpoFiltro.Children.Add(periodos);

        var fechas = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 14
        };
        fechas.Children.Add(CrearFecha(AppResources.Reportes_Desde, "FechaInicial", 0));
        fechas.Children.Add(CrearFecha(AppResources.Reportes_Hasta, "FechaFinal", 1));
        cuerpoFiltro.Children.Add(fechas);

        var cobradores = new VerticalStackLayout { Spacing = 4 };
        cobradores.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisibleCobradores"));
        cobradores.Children.Add(CrearEyebrow(AppResources.Reportes_Cobrador));
        var comboCobrador = new SfComboBox();
        comboCobrador.Style = (Style)BuscarRecurso("RxComboBoxStyle");
        comboCobrador.AutomationId = "RptCobradorCombo";
        comboCobrador.SetBinding(SfComboBox.ItemsSourceProperty, new Binding("ListaCobradores"));
        comboCobrador.SetBinding(SfComboBox.SelectedItemProperty, new Binding("CobradorSeleccionado"));
        comboCobrador.DisplayMemberPath = "NombreCobrador";
        cobradores.Children.Add(comboCobrador);
        cuerpoFiltro.Children.Add(cobradores);

        var buscar = new Button { Text = AppResources.Buscar };
        buscar.Style = (Style)BuscarRecurso("Boton1NGX");
        buscar.Margin = new Thickness(0);
        buscar.AutomationId = "RptBuscarButton";
        buscar.SetBinding(Button.CommandProperty, new Binding("BuscarCommand"));
        cuerpoFiltro.Children.Add(buscar);

        contenidoFiltro.Children.Add(cuerpoFiltro);
        tarjetaFiltro.Content = contenidoFiltro;
        raiz.Children.Add(tarjetaFiltro);

        var listaPagos = new CollectionView();
        Grid.SetRow(listaPagos, 2);
        listaPagos.Margin = new Thickness(10, 0);
        listaPagos.SelectionMode = SelectionMode.Single;
        listaPagos.SetBinding(ItemsView.ItemsSourceProperty, new Binding("ListaRptPagos"));
        listaPagos.ItemTemplate = (DataTemplate)BuscarRecurso("ListaRptPagosDataTemplateSelector");
        listaPagos.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
        {
            ItemSpacing = DeviceInfo.Platform == DevicePlatform.WinUI ? 2.5 : 5
        };
        raiz.Children.Add(listaPagos);

        var pie = new Grid();
        Grid.SetRow(pie, 3);
        pie.Margin = new Thickness(10, 0, 10, 10);

        var verEnMapa = new ImageButton
        {
            Source = new FontImageSource
            {
                FontFamily = "MaterialSymbols",
                Glyph = "\uE55B",
                Color = Colors.White
            }
        };
        verEnMapa.Style = (Style)BuscarRecurso("ImageBotonNGX");
        verEnMapa.BackgroundColor = (Color)BuscarRecurso("VerdeOscuroRX");
        verEnMapa.WidthRequest = 40;
        verEnMapa.HeightRequest = 40;
        verEnMapa.CornerRadius = 20;
        verEnMapa.Padding = new Thickness(9);
        verEnMapa.Margin = new Thickness(0);
        verEnMapa.HorizontalOptions = LayoutOptions.Start;
        verEnMapa.VerticalOptions = LayoutOptions.Center;
        verEnMapa.ZIndex = 100;
        verEnMapa.SetBinding(ImageButton.CommandProperty, new Binding("VerEnMapaCommand"));
        verEnMapa.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisibleVerEnMapa"));
        pie.Children.Add(verEnMapa);

        var tarjetaTotales = new Border { Style = paletaStatsCard, Margin = new Thickness(0) };
        var totales = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 10
        };
        totales.Children.Add(CrearStat(AppResources.Registros_en_lista, "ListaRptPagos.Count", null, 0, 0, null));
        totales.Children.Add(CrearStat(AppResources.Efectivo, "Efectivo", "{0:C2}", 0, 1, null));
        totales.Children.Add(CrearStat(AppResources.Transferencia, "Transferencia", "{0:C2}", 1, 0, null));
        totales.Children.Add(CrearStat(AppResources.Total, "SumaTotal", "{0:C2}", 1, 1, "RptPagosSumaTotalLabel"));
        tarjetaTotales.Content = totales;
        pie.Children.Add(tarjetaTotales);

        var exportar = new ImageButton();
        exportar.Style = (Style)BuscarRecurso("ReporteFabExportar");
        exportar.Margin = new Thickness(0);
        exportar.HorizontalOptions = LayoutOptions.End;
        exportar.VerticalOptions = LayoutOptions.Center;
        exportar.ZIndex = 100;
        exportar.AutomationId = "RptExportarExcelButton";
        exportar.SetBinding(ImageButton.CommandProperty, new Binding("ExportarExcelCommand"));
        pie.Children.Add(exportar);

        raiz.Children.Add(pie);

        Content = raiz;
    }

    private Style CrearPaletaCard(string estiloBase)
    {
        // The base style must exist, or BuscarRecurso throws KeyNotFoundException.
        var estilo = new Style(typeof(Border)) { BasedOn = (Style)BuscarRecurso(estiloBase) };

        var fondo = new Setter { Property = VisualElement.BackgroundColorProperty };
        // Targets Setter.Value itself, so the background is White in the light theme and #1E1E1E
        // in the dark theme.
        fondo.Value = TemaBinding(fondo, typeof(Setter).GetProperty(nameof(Setter.Value)), "White", "#1E1E1E");
        estilo.Setters.Add(fondo);

        var borde = new Setter { Property = Border.StrokeProperty };
        borde.Value = TemaBinding(borde, typeof(Setter).GetProperty(nameof(Setter.Value)), "#D1D5DB", "#2A2A2A");
        estilo.Setters.Add(borde);

        return estilo;
    }

    private Button CrearChipPeriodo(string texto, string periodo)
    {
        var chip = new Button { Text = texto };
        chip.Style = (Style)BuscarRecurso("ReportePeriodoChip");
        chip.Margin = new Thickness(0, 0, 8, 8);
        chip.SetBinding(Button.CommandProperty, new Binding("SeleccionarPeriodoCommand"));
        chip.CommandParameter = periodo;

        // The chip is highlighted only while Periodo equals its own key; for example, Periodo
        // "Mes" colors only the month chip.
        var activo = new DataTrigger(typeof(Button)) { Binding = new Binding("Periodo"), Value = periodo };
        activo.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = BuscarRecurso("VerdeOscuroRX") });
        activo.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = BuscarRecurso("BlancoRX") });
        chip.Triggers.Add(activo);

        return chip;
    }

    private Label CrearEyebrow(string texto)
    {
        var etiqueta = new Label { Text = texto };
        etiqueta.Style = (Style)BuscarRecurso("ReporteSeccionEyebrow");
        etiqueta.Margin = new Thickness(0);
        return etiqueta;
    }

    private VerticalStackLayout CrearFecha(string texto, string propiedad, int columna)
    {
        var contenedor = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(contenedor, columna);
        contenedor.Children.Add(CrearEyebrow(texto));

        var selector = new DatePicker();
        selector.SetBinding(DatePicker.DateProperty, new Binding(propiedad));
        selector.Format = "dd/MM/yyyy";
        selector.Style = (Style)BuscarRecurso("ReporteFechaPicker");
        contenedor.Children.Add(selector);

        return contenedor;
    }

    private VerticalStackLayout CrearStat(string texto, string propiedad, string? formato, int fila, int columna, string? automationId)
    {
        var contenedor = new VerticalStackLayout { Spacing = 2 };
        Grid.SetRow(contenedor, fila);
        Grid.SetColumn(contenedor, columna);

        var etiqueta = new Label { Text = texto };
        etiqueta.Style = (Style)BuscarRecurso("ReporteStatEtiqueta");
        contenedor.Children.Add(etiqueta);

        var valor = new Label();
        // A null format shows the raw value; "{0:C2}" renders 1234.5 as currency with two decimals
        // in the current culture.
        valor.SetBinding(Label.TextProperty, new Binding(propiedad, stringFormat: formato));
        valor.Style = (Style)BuscarRecurso("ReporteStatValor");
        if (automationId != null)
            valor.AutomationId = automationId;
        contenedor.Children.Add(valor);

        return contenedor;
    }

    /// <summary>
    /// Page resources win over application resources with the same key.
    /// </summary>
    private object BuscarRecurso(string clave)
    {
        if (Resources.TryGetValue(clave, out var valor))
            return valor;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(clave, out valor))
            return valor;
        throw new KeyNotFoundException($"StaticResource not found for key {clave}");
    }

    /// <summary>
    /// Supplies the target object and property the extension would get from the XAML loader, then
    /// returns the binding it produces.
    /// </summary>
    private static BindingBase TemaBinding(object destino, object propiedad, object claro, object oscuro)
    {
        var tema = new AppThemeBindingExtension { Light = claro, Dark = oscuro };
        var servicios = new XamlServiceProvider();
        servicios.Add(typeof(IProvideValueTarget), new ValueTargetProvider(destino, propiedad));
        return ((IMarkupExtension<BindingBase>)tema).ProvideValue(servicios);
    }
}
