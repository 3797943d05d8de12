/*
 * Builds the cash-closing page in code: a scrolling grid holds the title, date and collector
 * filters, the last closing balance, a block of currency totals, a calculate button and the
 * closing panel. Each of these binds by property name to the page's binding context. Helper
 * methods build the repeated pieces: date fields, caption-and-total rows and notice labels that
 * start with a bold heading. Styles and colors come from FindResource, which checks page resources
 * before application resources.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;
using Syncfusion.Maui.Inputs;

namespace JALRONO.Views;

public partial class CierreCajaView : ContentPage
{
    /// <summary>
    /// The content grid has six auto-height rows, and the busy indicator shares row 2 with the
    /// last-closing block, so the two overlap when both are visible.
    /// </summary>
    private void InitializeComponent()
    {
        Shell.SetTitleView(this, new Image
        {
            Source = ImageSource.FromFile("logorxblanco.png"),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit
        });

        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto))
        };

        // Page title
        var titleLabel = new Label();
        titleLabel.SetBinding(Label.TextProperty, "Title");
        titleLabel.SetValue(VisualElement.StyleProperty, FindResource("LabelTituloPRINELOR"));
        contentGrid.Children.Add(titleLabel);

        // Date range and collector selection
        var filterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(10, 10, 10, 0)
        };
        Grid.SetRow(filterGrid, 1);

        var startDateField = CreateDateField(AppResources.Fecha_Inicial, "FechaInicial");
        Grid.SetColumn(startDateField, 0);
        filterGrid.Children.Add(startDateField);

        var endDateField = CreateDateField(AppResources.Fecha_Final, "FechaFinal");
        Grid.SetColumn(endDateField, 1);
        filterGrid.Children.Add(endDateField);

        var collectorGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(20)),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(collectorGrid, 1);
        Grid.SetColumnSpan(collectorGrid, 2);
        collectorGrid.SetBinding(VisualElement.IsVisibleProperty, "IsVisiblePickerCobradores");

        var collectorIcon = new Label
        {
            Text = "\uF106",
            FontFamily = "MaterialSymbols",
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(collectorIcon, 0);
        collectorIcon.SetAppTheme(Label.TextColorProperty, FindResource("VerdeOscuroRX"), FindResource("BlancoRX"));
        collectorGrid.Children.Add(collectorIcon);

        var collectorStack = new VerticalStackLayout { Spacing = 0 };
        Grid.SetColumn(collectorStack, 1);

        var collectorCaption = new Label { Text = AppResources.Seleccione_aquí_la_persona__ };
        collectorCaption.SetAppTheme(Label.TextColorProperty, FindResource("VerdeOscuroRX"), FindResource("BlancoRX"));
        collectorStack.Children.Add(collectorCaption);

        var collectorComboBox = new SfComboBox
        {
            AutomationId = "CierreSelectorPersona",
            DisplayMemberPath = "NombreCobrador",
            IsClearButtonVisible = true
        };
        collectorComboBox.SetValue(VisualElement.StyleProperty, FindResource("RxComboBoxStyle"));
        collectorComboBox.SetBinding(SfComboBox.ItemsSourceProperty, "ListaCobradores");
        collectorComboBox.SetBinding(SfComboBox.SelectedItemProperty, "CobradorSeleccionado");
        collectorStack.Children.Add(collectorComboBox);

        collectorGrid.Children.Add(collectorStack);
        filterGrid.Children.Add(collectorGrid);
        contentGrid.Children.Add(filterGrid);

        // Last closing balance
        var lastClosingStack = new VerticalStackLayout { Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(lastClosingStack, 2);
        lastClosingStack.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleUltimoCierreCaja");

        var lastClosingTitle = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            FontSize = 14
        };
        lastClosingTitle.SetBinding(Label.TextProperty, "TituloUltimaBase");
        lastClosingStack.Children.Add(lastClosingTitle);

        var lastClosingValue = new Span { FontSize = 18, FontAttributes = FontAttributes.Bold };
        lastClosingValue.SetBinding(Span.TextProperty, new Binding("ValorUltimaBase", stringFormat: "{0:C2}"));
        var lastClosingDate = new Span { FontSize = 18, FontAttributes = FontAttributes.Bold };
        lastClosingDate.SetBinding(Span.TextProperty, "FechaUltimaBase");

        var lastClosingText = new FormattedString();
        lastClosingText.Spans.Add(lastClosingValue);
        lastClosingText.Spans.Add(lastClosingDate);

        lastClosingStack.Children.Add(new Label
        {
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10),
            FormattedText = lastClosingText
        });
        contentGrid.Children.Add(lastClosingStack);

        // Totals
        var totalsGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(10, 0, 10, 20)
        };
        Grid.SetRow(totalsGrid, 3);

        var estimateGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        Grid.SetRow(estimateGrid, 0);
        estimateGrid.SetValue(VisualElement.BackgroundColorProperty, FindResource("VerdeOscuroRX"));
        estimateGrid.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleEstimadoCobrar");

        var estimateCaption = new Label
        {
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(estimateCaption, 0);
        estimateCaption.SetBinding(Label.TextProperty, "TextoEstimadoCobrar");
        estimateGrid.Children.Add(estimateCaption);

        var estimateTotal = new Label
        {
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Start
        };
        Grid.SetColumn(estimateTotal, 1);
        estimateTotal.SetBinding(Label.TextProperty, new Binding("TotalEstimadoCobrarHoy", stringFormat: "{0:C2}"));
        estimateGrid.Children.Add(estimateTotal);
        totalsGrid.Children.Add(estimateGrid);

        totalsGrid.Children.Add(CreateTotalRow(1, AppResources.Efectivo, "TotalEfectivo"));
        totalsGrid.Children.Add(CreateTotalRow(2, AppResources.Transferencia, "TotalTransferencia"));
        totalsGrid.Children.Add(CreateTotalRow(3, AppResources.__Total_abonos_, "TotalPagosPorFecha"));
        totalsGrid.Children.Add(CreateTotalRow(4, AppResources.__Total_créditos_, "TotalPrestamosPorFecha"));
        totalsGrid.Children.Add(CreateTotalRow(5, AppResources.__Total_gastos_, "TotalGastosPorFecha"));
        totalsGrid.Children.Add(CreateTotalRow(6, AppResources.__Total_cobros_interés_de_mora_, "TotalPagosInteresMoraPorFecha"));
        totalsGrid.Children.Add(CreateTotalRow(7, AppResources.__Total_seguros_, "TotalSeguros"));

        var movementsHeader = new Label
        {
            BackgroundColor = Colors.Gray,
            Text = AppResources.Movimientos_en_mi_caja,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center
        };
        Grid.SetRow(movementsHeader, 8);
        totalsGrid.Children.Add(movementsHeader);

        totalsGrid.Children.Add(CreateTotalRow(9, AppResources.Total_entradas_de_caja, "TotalRecibido"));
        totalsGrid.Children.Add(CreateTotalRow(10, AppResources.Total_salidas_de_caja, "TotalEntregado"));
        contentGrid.Children.Add(totalsGrid);

        // Busy indicator
        var busyIndicator = new ActivityIndicator();
        Grid.SetRow(busyIndicator, 2);
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busyIndicator.SetValue(VisualElement.StyleProperty, FindResource("ActivityIndicatorPRINELOR"));
        contentGrid.Children.Add(busyIndicator);

        // Calculate totals
        var calculateButton = new Button
        {
            AutomationId = "CierreBtnCalcularTotales",
            Text = AppResources.Calcular_totales_por_fecha
        };
        Grid.SetRow(calculateButton, 4);
        calculateButton.SetBinding(Button.CommandProperty, "CalcultarTotalesCommand");
        calculateButton.SetValue(VisualElement.StyleProperty, FindResource("Boton1PRINELOR"));
        contentGrid.Children.Add(calculateButton);

        // Closing section
        var closingStack = new VerticalStackLayout();
        Grid.SetRow(closingStack, 5);
        closingStack.SetBinding(VisualElement.IsVisibleProperty, "IsVisibleCierreDeCaja");

        var closingBorder = new Border
        {
            StrokeThickness = 1,
            Margin = new Thickness(10),
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(15),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) },
            Shadow = new Shadow
            {
                Brush = Brush.Black,
                Opacity = 0.3f,
                Offset = new Point(5, 5),
                Radius = 10f
            }
        };
        closingBorder.SetValue(Border.StrokeProperty, FindResource("GrisClaroRX"));
        closingBorder.SetValue(VisualElement.BackgroundColorProperty, FindResource("GrisClaroRX"));

        var closingContent = new VerticalStackLayout { Spacing = 12 };

        var cashOnHandCaption = new Label
        {
            Text = AppResources.DEBES_TENER_EN_CAJA__DINERO_EN_MANO_,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        cashOnHandCaption.SetValue(Label.TextColorProperty, FindResource("NegroRX"));
        closingContent.Children.Add(cashOnHandCaption);

        var newCashTotal = new Label
        {
            AutomationId = "CierreTotalNuevaCaja1",
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        newCashTotal.SetBinding(Label.TextProperty, new Binding("TotalNuevaCaja", stringFormat: "{0:C2}"));
        newCashTotal.SetValue(Label.TextColorProperty, FindResource("NegroRX"));
        newCashTotal.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
        closingContent.Children.Add(newCashTotal);

        var closeButton = new Button
        {
            AutomationId = "CierreBtnCerrarCaja",
            Text = AppResources.CERRAR_CAJA,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Start
        };
        closeButton.SetValue(VisualElement.BackgroundColorProperty, FindResource("VerdeOscuroRX"));
        closeButton.SetBinding(Button.CommandProperty, "CerrarCajaCommand");
        closingContent.Children.Add(closeButton);

        closingBorder.Content = closingContent;
        closingStack.Children.Add(closingBorder);

        closingStack.Children.Add(CreateNoticeLabel(
            CreateNoticeSpan(AppResources.Recuerda_cerrar_la_caja_diariamente_para_tener_un_buen_control_de_tu_dinero__Ten_en_cuenta_que_al_cerrar_caja_no_podrás_registrar_más_información_hasta_el_siguiente_día_)));
        closingStack.Children.Add(CreateNoticeLabel(
            CreateNoticeSpan(AppResources.No_olvides_registrar_entradas_o_salidas_de_caja_cuando_agregas_más_dinero_o_cuando_sacas_dinero__Esto_se_hace_en_el_módulo_de__Administración_de_caja_)));

        var menuNameSpan = CreateNoticeSpan(string.Empty);
        menuNameSpan.SetBinding(Span.TextProperty, "NombreMenu");
        closingStack.Children.Add(CreateNoticeLabel(
            CreateNoticeSpan(AppResources.MensajeHistorialCierres),
            menuNameSpan));

        contentGrid.Children.Add(closingStack);

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };
        rootGrid.Children.Add(new ScrollView { Content = contentGrid });

        Content = rootGrid;
    }

    private VerticalStackLayout CreateDateField(string caption, string datePath)
    {
        var field = new VerticalStackLayout { Spacing = 2 };
        field.Children.Add(new Label { Text = caption, Margin = new Thickness(5, 0, 0, 0) });

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10
        };

        var calendarIcon = new FontImageSource { FontFamily = "MaterialSymbols", Glyph = "\uE916" };
        calendarIcon.SetAppTheme(FontImageSource.ColorProperty, FindResource("NegroRX"), FindResource("BlancoRX"));

        var iconImage = new Image
        {
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center,
            Source = calendarIcon
        };
        Grid.SetColumn(iconImage, 0);
        row.Children.Add(iconImage);

        var datePicker = new DatePicker();
        Grid.SetColumn(datePicker, 1);
        datePicker.SetBinding(DatePicker.DateProperty, datePath);
        datePicker.Format = "dd/MM/yyyy";
        datePicker.BackgroundColor = Colors.Transparent;
        // Every picker made here is wired to the same DatePickerField_PropertyChanged handler, so
        // the start and end date fields both report through it.
        datePicker.PropertyChanged += DatePickerField_PropertyChanged;
        row.Children.Add(datePicker);

        field.Children.Add(row);
        return field;
    }

    private static Grid CreateTotalRow(int row, string caption, string totalPath)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        Grid.SetRow(grid, row);

        var captionLabel = new Label { Text = caption };
        Grid.SetColumn(captionLabel, 0);
        grid.Children.Add(captionLabel);

        var totalLabel = new Label { HorizontalTextAlignment = TextAlignment.End };
        Grid.SetColumn(totalLabel, 1);
        // The C2 format shows the bound number as currency with two decimals in the current
        // culture; for example, 1500 becomes $1,500.00 under en-US.
        totalLabel.SetBinding(Label.TextProperty, new Binding(totalPath, stringFormat: "{0:C2}"));
        grid.Children.Add(totalLabel);

        return grid;
    }

    private Span CreateNoticeSpan(string text)
    {
        var span = new Span { Text = text, FontAttributes = FontAttributes.None };
        span.SetAppTheme(Span.TextColorProperty, FindResource("VerdeOscuroRX"), FindResource("BlancoRX"));
        return span;
    }

    private Label CreateNoticeLabel(params Span[] messageSpans)
    {
        var heading = new Span { Text = AppResources.IMPORTANTE, FontAttributes = FontAttributes.Bold };
        heading.SetAppTheme(Span.TextColorProperty, FindResource("VerdeOscuroRX"), FindResource("VerdeClaroRX"));

        var text = new FormattedString();
        text.Spans.Add(heading);
        text.Spans.Add(new Span { Text = " " });
        // Message spans follow the heading and a single space, in the order given; with no spans,
        // the label shows only the heading.
        foreach (var span in messageSpans)
        {
            text.Spans.Add(span);
        }

        return new Label { Margin = new Thickness(10), FormattedText = text };
    }

    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var pageValue))
        {
            return pageValue;
        }

        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
        {
            return appValue;
        }

        // Returns null when neither dictionary has the key, and callers pass this result straight
        // to SetValue or SetAppTheme.
        return null;
    }
}
