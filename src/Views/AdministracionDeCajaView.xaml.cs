/*
 * Builds the cash administration page in code and binds each control by property name to the view
 * model passed to the constructor. InitializeComponent assembles a grid with a collector picker, a
 * list whose header holds the date, value and note fields and the cash buttons, a busy overlay and
 * a delete button. The constructor then sets the binding context and swaps the logo title view for
 * a bound title label. Each time the page appears, the view model's initial command runs.
 */
using JALRONO.Models;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class AdministracionDeCajaView : ContentPage{
    readonly AdministracionDeCajaViewModel _viewModel;

    /// <summary>The page's title bar: the view model's title in place of the logo.</summary>
    readonly Label TituloPaginaAdministracionDeCaja = new Label { VerticalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };

    public AdministracionDeCajaView(AdministracionDeCajaViewModel administracionDeCajaViewModel){
        try{
            InitializeComponent();

            // The bindings made in InitializeComponent name only a property, so they resolve here,
            // once the view model becomes the binding context.
            this.BindingContext = _viewModel = administracionDeCajaViewModel;
            TituloPaginaAdministracionDeCaja.SetBinding(Label.TextProperty, nameof(AdministracionDeCajaViewModel.Title));

            // This replaces the logo image that InitializeComponent set as the title view, because
            // the later call wins.
            Shell.SetTitleView(this, TituloPaginaAdministracionDeCaja);
        }catch(Exception ex){
            // The error message is not awaited, so the constructor returns while it is shown.
            _ = ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
    }

    protected override void OnAppearing(){
        base.OnAppearing();
        // This runs on every appearance, not just the first, so coming back to the page runs the
        // initial command again.
        _viewModel.ComandoInicialCommand.Execute(null);
    }

    private void InitializeComponent(){
        Shell.SetTitleView(this, new Image{
            Source = ImageSource.FromFile("logorxblanco.png"),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit
        });

        var gridPrincipal = new Grid{
            RowDefinitions = {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        var labelTitulo = new Label();
        Grid.SetRow(labelTitulo, 0);
        labelTitulo.SetBinding(Label.TextProperty, "Title");
        labelTitulo.SetValue(StyleProperty, BuscarRecurso("LabelTituloPRINELOR"));
        labelTitulo.SetBinding(IsVisibleProperty, "IsVisibleTituloPrincipal");
        gridPrincipal.Children.Add(labelTitulo);

        var labelSeleccionPersona = new Label{ Text = AppResources.Seleccione_aquí_la_persona__ };
        AplicarColorDeTema(labelSeleccionPersona);

        var comboCobradores = new Syncfusion.Maui.Inputs.SfComboBox();
        comboCobradores.SetValue(StyleProperty, BuscarRecurso("RxComboBoxStyle"));
        comboCobradores.SetBinding(Syncfusion.Maui.Inputs.SfComboBox.ItemsSourceProperty, "ListaCobradores");
        comboCobradores.SetBinding(Syncfusion.Maui.Inputs.SfComboBox.SelectedItemProperty, "CobradorSeleccionado");
        comboCobradores.DisplayMemberPath = "NombreCobrador";
        comboCobradores.IsClearButtonVisible = true;

        var gridCobradores = CrearFilaConIcono("\uF106", new Thickness(20, 10, 20, 0), "IsVisibleCobradores", labelSeleccionPersona, comboCobradores);
        Grid.SetRow(gridCobradores, 1);
        gridPrincipal.Children.Add(gridCobradores);

        var listaBases = new CollectionView{ SelectionMode = SelectionMode.Single };
        Grid.SetRow(listaBases, 2);
        listaBases.SetBinding(ItemsView.ItemsSourceProperty, "ListaBases");
        listaBases.SetValue(ItemsView.ItemTemplateProperty, BuscarRecurso("PlantillaListaBases"));

        var encabezado = new VerticalStackLayout{ Spacing = 0 };

        var gridSuperior = new Grid{ Margin = new Thickness(0, 0, 0, 10) };
        for(int i = 0; i < 12; i++){
            gridSuperior.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        gridSuperior.SetBinding(IsVisibleProperty, "IsVisibleGridSuperior");

        var labelFecha = new Label{ Text = AppResources.Fecha };
        labelFecha.SetValue(StyleProperty, BuscarRecurso("RxLabelCampoFormulario"));

        var selectorFecha = new DatePicker();
        selectorFecha.SetValue(StyleProperty, BuscarRecurso("ReporteFechaPicker"));
        selectorFecha.SetBinding(DatePicker.DateProperty, "Fecha");
        selectorFecha.Format = "dd/MM/yyyy";

        var gridFecha = CrearFilaConIcono("\uE916", new Thickness(10, 5, 10, 12), "IsVisibleValor", labelFecha, selectorFecha);
        Grid.SetRow(gridFecha, 5);
        gridSuperior.Children.Add(gridFecha);

        var labelValor = new Label{ Text = "Valor" };
        labelValor.SetValue(StyleProperty, BuscarRecurso("RxLabelCampoFormulario"));

        var gridValor = CrearFilaConIcono("\uE227", new Thickness(10, 10, 10, 0), "IsVisibleValor", labelValor, CrearCampoDeTexto("Valor", "Valor", true));
        Grid.SetRow(gridValor, 6);
        gridSuperior.Children.Add(gridValor);

        var labelNota = new Label{ Text = AppResources.Nota__Opcional_ };
        labelNota.SetValue(StyleProperty, BuscarRecurso("RxLabelCampoFormulario"));

        var gridNota = CrearFilaConIcono("\uF562", new Thickness(10, 10, 10, 20), "IsVisibleNota", labelNota, CrearCampoDeTexto(AppResources.Nota__Opcional_, "Nota", false));
        Grid.SetRow(gridNota, 7);
        gridSuperior.Children.Add(gridNota);

        var botonRegistrarCaja = CrearBoton(8, AppResources.Registrar_caja__Dinero_en_mano_, false, "IsVisibleBtnRegistrarCaja", "GuardarBaseCommand");
        gridSuperior.Children.Add(botonRegistrarCaja);

        var botonEntrada = CrearBoton(9, AppResources.Registrar_entrada_de_dinero, true, "IsVisibleBotonesMovimientos", "RegistrarEntradaDeCajaCommand");
        gridSuperior.Children.Add(botonEntrada);

        var botonSalida = CrearBoton(10, AppResources.Registrar_salida_de_dinero, true, "IsVisibleBotonesMovimientos", "RegistrarSalidaDeCajaCommand");
        botonSalida.SetValue(BackgroundColorProperty, BuscarRecurso("GrisClaroRX"));
        gridSuperior.Children.Add(botonSalida);

        var botonHistorial = CrearBoton(11, AppResources.Ver_historial_de_entradas_y_salidas, true, null, "IrAHistorialDeMovimientosCommand");
        gridSuperior.Children.Add(botonHistorial);

        encabezado.Children.Add(gridSuperior);

        var labelHistorial = new Label();
        labelHistorial.SetBinding(Label.TextProperty, "TextoLabelHistorial");
        labelHistorial.SetValue(StyleProperty, BuscarRecurso("LabelTituloPRINELOR"));
        labelHistorial.SetBinding(IsVisibleProperty, "IsVisibleLabelHistorial");
        encabezado.Children.Add(labelHistorial);

        listaBases.Header = encabezado;
        gridPrincipal.Children.Add(listaBases);

        var gridCargando = new Grid{ InputTransparent = true, ZIndex = 10 };
        Grid.SetRow(gridCargando, 2);
        gridCargando.SetBinding(IsVisibleProperty, "IsBusy");

        var indicadorActividad = new ActivityIndicator();
        indicadorActividad.SetValue(StyleProperty, BuscarRecurso("ActivityIndicatorPRINELOR"));
        indicadorActividad.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        indicadorActividad.VerticalOptions = LayoutOptions.Center;
        indicadorActividad.HorizontalOptions = LayoutOptions.Center;
        gridCargando.Children.Add(indicadorActividad);
        gridPrincipal.Children.Add(gridCargando);

        var botonEliminarCaja = new Button();
        Grid.SetRow(botonEliminarCaja, 3);
        botonEliminarCaja.SetBinding(Button.TextProperty, "TextoBtnEliminarCaja");
        botonEliminarCaja.FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Button));
        botonEliminarCaja.TextTransform = TextTransform.None;
        botonEliminarCaja.SetValue(StyleProperty, BuscarRecurso("Boton2PRINELOR"));
        botonEliminarCaja.SetBinding(IsVisibleProperty, "IsVisibleBtnEliminarBase");
        botonEliminarCaja.SetBinding(Button.CommandProperty, "EliminarUltimoCierreDeCajaCommand");
        gridPrincipal.Children.Add(botonEliminarCaja);

        Content = gridPrincipal;
    }

    private Grid CrearFilaConIcono(string icono, Thickness margen, string propiedadVisible, params View[] campos){
        var fila = new Grid{
            ColumnDefinitions = {
                new ColumnDefinition(new GridLength(20)),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            Margin = margen
        };
        fila.SetBinding(IsVisibleProperty, propiedadVisible);

        var labelIcono = new Label{
            Text = icono,
            FontFamily = "MaterialSymbols",
            FontSize = 20
        };
        Grid.SetColumn(labelIcono, 0);
        AplicarColorDeTema(labelIcono);
        labelIcono.VerticalOptions = LayoutOptions.Center;
        labelIcono.HorizontalOptions = LayoutOptions.Center;
        fila.Children.Add(labelIcono);

        var contenedorCampos = new VerticalStackLayout{ Spacing = 0 };
        Grid.SetColumn(contenedorCampos, 1);
        // Fields stack in the second column in the order given, so the label sits above its input.
        foreach(var campo in campos){
            contenedorCampos.Children.Add(campo);
        }
        fila.Children.Add(contenedorCampos);

        return fila;
    }

    private Syncfusion.Maui.Core.SfTextInputLayout CrearCampoDeTexto(string sugerencia, string propiedad, bool esNumerico){
        var contenedor = new Syncfusion.Maui.Core.SfTextInputLayout{ Hint = sugerencia };
        contenedor.SetValue(StyleProperty, BuscarRecurso("RxTextInputLayoutStyle"));

        var entrada = new Entry();
        entrada.SetValue(StyleProperty, BuscarRecurso("RxEntryStyle"));
        entrada.SetBinding(Entry.TextProperty, propiedad);
        if(esNumerico){
            entrada.Keyboard = Keyboard.Numeric;
        }
        entrada.FontAutoScalingEnabled = false;

        contenedor.Content = entrada;
        return contenedor;
    }

    private Button CrearBoton(int fila, string texto, bool sinTransformacion, string propiedadVisible, string comando){
        var boton = new Button{ Text = texto };
        Grid.SetRow(boton, fila);
        if(sinTransformacion){
            boton.TextTransform = TextTransform.None;
        }
        boton.SetValue(StyleProperty, BuscarRecurso("Boton1PRINELOR"));
        // A null name, as for the history button, adds no binding, so the button stays visible.
        if(propiedadVisible != null){
            boton.SetBinding(IsVisibleProperty, propiedadVisible);
        }
        boton.SetBinding(Button.CommandProperty, comando);
        return boton;
    }

    private void AplicarColorDeTema(Label label){
        // The first color applies in the light theme and the second in the dark theme.
        label.SetAppThemeColor(Label.TextColorProperty, (Color)BuscarRecurso("VerdeOscuroRX"), (Color)BuscarRecurso("BlancoRX"));
    }

    private object BuscarRecurso(string clave){
        // Page resources win; a key not found there is looked up in the application's resources.
        if(Resources.TryGetValue(clave, out var recurso)){
            return recurso;
        }
        return Application.Current.Resources[clave];
    }
}
