/*
 * Builds the credit report page in code: a tappable header toggles the filter panel, and the page
 * shows the period buttons, date range, collector picker, results list and totals footer, all
 * bound to a view model taken from the app's service provider.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.DependencyInjection;
using JALRONO.Models;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptListaCreditosView : ContentPage
{
    public RptListaCreditosView()
    {
        InitializeComponent();
        // GetService returns null when the view model is not registered, which leaves every
        // binding empty.
        BindingContext = ((App)Application.Current!).ServiceProvider.GetService<JALRONO.ViewModels.RptListaCreditosViewModel>();
    }

    private void InitializeComponent()
    {
        this.SetBinding(TitleProperty, static (RptListaCreditosViewModel vm) => vm.Title);

        var indicador = new ActivityIndicator();
        indicador.SetBinding(ActivityIndicator.IsRunningProperty, static (RptListaCreditosViewModel vm) => vm.IsBusy);

        var encabezado = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(10)
        };
        var tapFiltro = new TapGestureRecognizer();
        tapFiltro.SetBinding(TapGestureRecognizer.CommandProperty, static (RptListaCreditosViewModel vm) => vm.ToggleFiltroCommand);
        encabezado.GestureRecognizers.Add(tapFiltro);

        var periodoTexto = new Label { VerticalOptions = LayoutOptions.Center };
        periodoTexto.SetBinding(Label.TextProperty, static (RptListaCreditosViewModel vm) => vm.PeriodoTexto);
        encabezado.Add(periodoTexto, 0, 0);

        var flechaAbajo = new Label { Text = "▼", VerticalOptions = LayoutOptions.Center };
        flechaAbajo.SetBinding(IsVisibleProperty, static (RptListaCreditosViewModel vm) => vm.IsFiltroColapsado);
        encabezado.Add(flechaAbajo, 1, 0);

        var flechaArriba = new Label { Text = "▲", VerticalOptions = LayoutOptions.Center };
        flechaArriba.SetBinding(IsVisibleProperty, static (RptListaCreditosViewModel vm) => vm.IsFiltroExpandido, BindingMode.TwoWay);
        encabezado.Add(flechaArriba, 1, 0);

        var periodos = new HorizontalStackLayout
        {
            Spacing = 5,
            Children =
            {
                CrearBotonPeriodo("Hoy", "Hoy"),
                CrearBotonPeriodo("Semana", "Semana"),
                CrearBotonPeriodo("Mes", "Mes"),
                CrearBotonPeriodo("Personalizado", "Personalizado")
            }
        };

        var fechaInicial = new DatePicker();
        fechaInicial.SetBinding(DatePicker.DateProperty, static (RptListaCreditosViewModel vm) => vm.FechaInicial, BindingMode.TwoWay);
        var fechaFinal = new DatePicker();
        fechaFinal.SetBinding(DatePicker.DateProperty, static (RptListaCreditosViewModel vm) => vm.FechaFinal, BindingMode.TwoWay);

        var fechas = new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Label { Text = "Desde", VerticalOptions = LayoutOptions.Center },
                fechaInicial,
                new Label { Text = "Hasta", VerticalOptions = LayoutOptions.Center },
                fechaFinal
            }
        };

        var cobradores = new Picker { Title = "Cobrador" };
        cobradores.SetBinding(Picker.ItemsSourceProperty, static (RptListaCreditosViewModel vm) => vm.ListaCobradores);
        cobradores.SetBinding(Picker.SelectedItemProperty, static (RptListaCreditosViewModel vm) => vm.CobradorSeleccionado, BindingMode.TwoWay);

        var seccionCobradores = new VerticalStackLayout
        {
            Children = { new Label { Text = "Cobrador" }, cobradores }
        };
        seccionCobradores.SetBinding(IsVisibleProperty, static (RptListaCreditosViewModel vm) => vm.IsVisibleCobradores, BindingMode.TwoWay);

        var buscar = new Button { Text = "Buscar" };
        buscar.SetBinding(Button.CommandProperty, static (RptListaCreditosViewModel vm) => vm.BuscarCommand);

        var filtro = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(10),
            Children = { periodos, fechas, seccionCobradores, buscar }
        };
        filtro.SetBinding(IsVisibleProperty, static (RptListaCreditosViewModel vm) => vm.IsFiltroExpandido, BindingMode.TwoWay);

        var lista = new CollectionView();
        lista.SetBinding(ItemsView.ItemsSourceProperty, static (RptListaCreditosViewModel vm) => vm.ListaRptPrestamos);

        var cantidad = new Label();
        cantidad.SetBinding(Label.TextProperty, static (RptListaCreditosViewModel vm) => vm.ListaRptPrestamos.Count, stringFormat: "Créditos: {0}");

        var sinCreditos = new Label { Text = "Sin créditos", HorizontalOptions = LayoutOptions.Center };
        sinCreditos.SetBinding(IsVisibleProperty, static (RptListaCreditosViewModel vm) => vm.ListaRptPrestamos, converter: new IsListNullOrEmptyConverter());

        var totalCreditos = new Label();
        totalCreditos.SetBinding(Label.TextProperty, static (RptListaCreditosViewModel vm) => vm.SumaTotalCreditos, stringFormat: "Total créditos: {0:C2}");

        var totalSeguros = new Label();
        totalSeguros.SetBinding(Label.TextProperty, static (RptListaCreditosViewModel vm) => vm.SumaTotalSeguros, stringFormat: "Total seguros: {0:C2}");

        var exportar = new Button { Text = "Exportar a Excel" };
        exportar.SetBinding(Button.CommandProperty, static (RptListaCreditosViewModel vm) => vm.ExportarExcelCommand);

        var pie = new VerticalStackLayout
        {
            Spacing = 5,
            Padding = new Thickness(10),
            Children = { cantidad, sinCreditos, totalCreditos, totalSeguros, exportar }
        };

        var contenido = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        contenido.Add(indicador, 0, 0);
        contenido.Add(encabezado, 0, 1);
        contenido.Add(filtro, 0, 2);
        contenido.Add(lista, 0, 3);
        contenido.Add(pie, 0, 4);

        Content = contenido;
    }

    private static Button CrearBotonPeriodo(string texto, string periodo)
    {
        var boton = new Button { Text = texto, CommandParameter = periodo };
        boton.SetBinding(Button.CommandProperty, static (RptListaCreditosViewModel vm) => vm.SeleccionarPeriodoCommand);
        // Highlights this button dark blue only while the view model's Periodo equals its own
        // period string; for example, "Mes" marks only the Mes button.
        boton.Triggers.Add(new DataTrigger(typeof(Button))
        {
            Binding = Binding.Create(static (RptListaCreditosViewModel vm) => vm.Periodo, BindingMode.TwoWay),
            Value = periodo,
            Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.DarkBlue } }
        });
        return boton;
    }
}
