/*
 * Builds a financial summary report page entirely in code and binds every control to the
 * RptResumenFinancieroViewModel passed to the constructor. Each time the page appears it runs the
 * view model's initial command, when that command allows it. A tappable header collapses or
 * expands a filter panel that holds period buttons, two date pickers, a route picker and a search
 * button. Below the filter sit summary cards, and tapping a card sends its key to the view model's
 * information command.
 */
using JALRONO.Models;
using JALRONO.ViewModels;

namespace JALRONO.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RptResumenFinancieroView : ContentPage
{
	public RptResumenFinancieroView(RptResumenFinancieroViewModel viewModel)
	{
		InitializeComponent();
        // The view model becomes the source for every binding created in CrearContenido, including
        // the page Title.
        BindingContext = viewModel;
        // The content built in code replaces whatever InitializeComponent loaded as the page
        // content.
        Content = CrearContenido();
	}

    /// <summary>
    /// Runs on every appearance, not just the first, so returning to the page can run the initial
    /// command again; the CanExecute check skips it whenever the command reports it cannot run.
    /// </summary>
    protected override async void OnAppearing()
    {
        if (BindingContext is RptResumenFinancieroViewModel vm)
        {
            if (vm.ComandoInicialCommand.CanExecute(null))
                await vm.ComandoInicialCommand.ExecuteAsync(null);
        }
    }

    private void OnFiltroClicked(object? sender, EventArgs e)
    {
        if (BindingContext is RptResumenFinancieroViewModel vm)
            vm.ToggleFiltroCommand.Execute(null);
    }

    private View CrearContenido()
    {
        this.SetBinding(TitleProperty, nameof(RptResumenFinancieroViewModel.Title), BindingMode.TwoWay);

        var indicador = new ActivityIndicator();
        indicador.SetBinding(ActivityIndicator.IsRunningProperty, nameof(RptResumenFinancieroViewModel.IsBusy), BindingMode.TwoWay);
        indicador.SetBinding(IsVisibleProperty, nameof(RptResumenFinancieroViewModel.IsBusy));

        var periodoTexto = new Label { FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        periodoTexto.SetBinding(Label.TextProperty, nameof(RptResumenFinancieroViewModel.PeriodoTexto));

        // The two arrows share column 1 of the header and are driven by separate flags,
        // IsFiltroColapsado and IsFiltroExpandido, so the arrow shown depends on which flag is
        // true.
        var flechaAbajo = new Label { Text = "▼", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
        flechaAbajo.SetBinding(IsVisibleProperty, nameof(RptResumenFinancieroViewModel.IsFiltroColapsado));

        var flechaArriba = new Label { Text = "▲", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
        flechaArriba.SetBinding(IsVisibleProperty, nameof(RptResumenFinancieroViewModel.IsFiltroExpandido), BindingMode.TwoWay);

        var encabezado = new Grid
        {
            Padding = 10,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        encabezado.Add(periodoTexto, 0, 0);
        encabezado.Add(flechaAbajo, 1, 0);
        encabezado.Add(flechaArriba, 1, 0);
        // A tap anywhere on the header row, not only on the arrow, fires ToggleFiltroCommand.
        var tapFiltro = new TapGestureRecognizer();
        tapFiltro.SetBinding(TapGestureRecognizer.CommandProperty, nameof(RptResumenFinancieroViewModel.ToggleFiltroCommand));
        encabezado.GestureRecognizers.Add(tapFiltro);

        // Each button sends its own label as the period name, for example "Semana".
        var periodos = new HorizontalStackLayout { Spacing = 6 };
        periodos.Add(CrearBotonPeriodo("Hoy"));
        periodos.Add(CrearBotonPeriodo("Semana"));
        periodos.Add(CrearBotonPeriodo("Mes"));
        periodos.Add(CrearBotonPeriodo("Personalizado"));

        var fechaInicial = new DatePicker();
        fechaInicial.SetBinding(DatePicker.DateProperty, nameof(RptResumenFinancieroViewModel.FechaInicial), BindingMode.TwoWay);
        var fechaFinal = new DatePicker();
        fechaFinal.SetBinding(DatePicker.DateProperty, nameof(RptResumenFinancieroViewModel.FechaFinal), BindingMode.TwoWay);

        // Each route is shown by its NombreRuta, and IsVisibleRutas controls whether the picker
        // appears at all.
        var rutas = new Picker { Title = "Ruta", ItemDisplayBinding = new Binding(nameof(RutaModel.NombreRuta)) };
        rutas.SetBinding(IsVisibleProperty, nameof(RptResumenFinancieroViewModel.IsVisibleRutas), BindingMode.TwoWay);
        rutas.SetBinding(Picker.ItemsSourceProperty, nameof(RptResumenFinancieroViewModel.ListaRutas));
        rutas.SetBinding(Picker.SelectedItemProperty, nameof(RptResumenFinancieroViewModel.RutaSeleccionada), BindingMode.TwoWay);

        var buscar = new Button { Text = "Buscar" };
        buscar.SetBinding(Button.CommandProperty, nameof(RptResumenFinancieroViewModel.BuscarCommand));

        var panelFiltro = new VerticalStackLayout
        {
            Padding = 10,
            Spacing = 8,
            Children = { periodos, fechaInicial, fechaFinal, rutas, buscar }
        };
        // The whole filter panel shows only while IsFiltroExpandido is true.
        panelFiltro.SetBinding(IsVisibleProperty, nameof(RptResumenFinancieroViewModel.IsFiltroExpandido), BindingMode.TwoWay);

        // Each card takes a visible title, the key sent when it is tapped, a bound property and a
        // format. Counts use "{0}". Amounts use "{0:C2}", which gives currency with two decimals
        // in the current culture, so 1234.5 shows as "$1,234.50" under en-US.
        var tarjetas = new VerticalStackLayout
        {
            Padding = 10,
            Spacing = 8,
            Children =
            {
                CrearTarjeta("Créditos", "Creditos", nameof(RptResumenFinancieroViewModel.CantidadCreditos), "{0}"),
                CrearTarjeta("Total colocado", "Colocado", nameof(RptResumenFinancieroViewModel.TotalColocado), "{0:C2}"),
                CrearTarjeta("Total seguros", "Seguros", nameof(RptResumenFinancieroViewModel.TotalSeguros), "{0:C2}"),
                CrearTarjeta("Pagos", "Pagos", nameof(RptResumenFinancieroViewModel.CantidadPagos), "{0}"),
                CrearTarjeta("Total recaudado", "Recaudado", nameof(RptResumenFinancieroViewModel.TotalRecaudado), "{0:C2}"),
                CrearTarjeta("Efectivo", "Efectivo", nameof(RptResumenFinancieroViewModel.TotalEfectivo), "{0:C2}"),
                CrearTarjeta("Transferencia", "Transferencia", nameof(RptResumenFinancieroViewModel.TotalTransferencia), "{0:C2}"),
                CrearTarjeta("Gastos", "Gastos", nameof(RptResumenFinancieroViewModel.CantidadGastos), "{0}")
            }
        };

        // The scroll view wraps the full column so the cards and the summary indicators at the
        // bottom can still be reached when the filter panel is expanded.
        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children = { indicador, encabezado, panelFiltro, tarjetas, CrearIndicadoresResumen() }
            }
        };
    }

    private static Button CrearBotonPeriodo(string periodo)
    {
        var boton = new Button { Text = periodo, CommandParameter = periodo };
        boton.SetBinding(Button.CommandProperty, nameof(RptResumenFinancieroViewModel.SeleccionarPeriodoCommand));
        // The trigger compares the view model's Periodo with this button's label. If they match,
        // the background becomes SteelBlue, and it reverts once they differ. With Periodo = "Mes",
        // only the Mes button is highlighted.
        boton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = new Binding(nameof(RptResumenFinancieroViewModel.Periodo), BindingMode.TwoWay),
            Value = periodo,
            Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.SteelBlue } }
        });
        return boton;
    }

    private static View CrearTarjeta(string titulo, string parametro, string propiedad, string formato)
    {
        var valor = new Label { FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End };
        // The format is applied when the value is displayed, so CantidadCreditos = 12 with "{0}"
        // shows "12".
        valor.SetBinding(Label.TextProperty, new Binding(propiedad, BindingMode.TwoWay, stringFormat: formato));

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        grid.Add(new Label { Text = titulo }, 0, 0);
        grid.Add(valor, 1, 0);

        var borde = new Border { Padding = 10, Content = grid };
        // The tap sends the card's key rather than its title, so "Total colocado" sends "Colocado"
        // and "Créditos" sends "Creditos", without the accent.
        var tap = new TapGestureRecognizer { CommandParameter = parametro };
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(RptResumenFinancieroViewModel.InformacionCommand));
        borde.GestureRecognizers.Add(tap);
        return borde;
    }
}
