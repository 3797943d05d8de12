/*
 * Builds a profile page entirely in code and binds its controls by property path to the view model
 * handed to the constructor. InitializeComponent stacks a header, a personal-data card, a
 * two-stage email-change card, account rows and a delete button, using helpers that resolve styles
 * and set light/dark colours. Edit mode is driven by view-model booleans: EditandoPerfil shows the
 * Save/Cancel row and hides Edit through the inverted converter. Each time the page appears, the
 * view model's initial command runs.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using JALRONO.Converters;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;
using Syncfusion.Maui.Core;

namespace JALRONO.Views;

public partial class PerfilView : ContentPage
{
    private readonly PerfilViewModel _vm;

    public PerfilView(PerfilViewModel viewModel)
    {
        InitializeComponent();  
        // The controls are built first with path-only bindings; they resolve once this context is
        // assigned.
        BindingContext = _vm = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first, so returning to the page re-runs the
        // initial command.
        _vm.ComandoInicialCommand.Execute(null);
    }

    private void InitializeComponent()
    {
        var invertedBoolConverter = new InvertedBoolConverter();
        Resources.Add("InvertedBoolConverter", invertedBoolConverter);

        Shell.SetTitleView(this, new Image
        {
            Source = ImageSource.FromFile("logorxblanco.png"),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit
        });

        var titulo = new Label { Style = BuscarRecurso("LabelTituloPRINELOR") as Style };
        titulo.SetBinding(Label.TextProperty, "Title");

        // Cabecera con avatar, nombre, rol y correo
        var iconoAvatar = new Label
        {
            Text = "\uE7FD",
            FontFamily = "MaterialSymbols",
            FontSize = 48,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        ColorTema(iconoAvatar, Label.TextColorProperty, "#666666", "#BDBDBD");

        var avatar = new Border
        {
            WidthRequest = 80,
            HeightRequest = 80,
            Stroke = new SolidColorBrush(Color.FromArgb("#00E63A")),
            StrokeThickness = 2,
            StrokeShape = new RoundRectangle { CornerRadius = 41 },
            Content = iconoAvatar
        };
        ColorTema(avatar, VisualElement.BackgroundColorProperty, "#FFFFFF", "#242424");

        var nombre = new Label
        {
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        nombre.SetBinding(Label.TextProperty, "NombreUsuario");
        ColorTema(nombre, Label.TextColorProperty, "#000000", "#FFFFFF");

        var rol = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Black
        };
        rol.SetBinding(Label.TextProperty, "RolUsuario");

        var rolBorde = new Border
        {
            Padding = new Thickness(10, 3),
            HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Color.FromArgb("#00E63A"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = rol
        };

        var email = new Label { LineBreakMode = LineBreakMode.TailTruncation };
        email.SetBinding(Label.TextProperty, "EmailUsuario");
        ColorTema(email, Label.TextColorProperty, "#777777", "#AFAFAF");

        var datosUsuario = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { nombre, rolBorde, email }
        };
        Grid.SetColumn(datosUsuario, 1);

        var encabezado = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(90)),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 16,
            Children = { avatar, datosUsuario }
        };

        // Información personal
        var editarPerfil = CrearBoton("Editar", "EditarPerfilCommand");
        editarPerfil.TextTransform = TextTransform.None;
        editarPerfil.SetBinding(VisualElement.IsVisibleProperty, new Binding("EditandoPerfil", converter: invertedBoolConverter));
        Grid.SetColumn(editarPerfil, 1);

        var cabeceraInfo = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { CrearTitulo(AppResources.InformacionPersonal), editarPerfil }
        };

        var campoNombre = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(AppResources.NombreCompleto, "#111111", "#FFFFFF"),
                CrearCampo(CrearEntradaPerfil("TitularCuentaInput", "Nombre completo"))
            }
        };

        var campoUsuario = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(AppResources.Usuario, "#111111", "#FFFFFF"),
                CrearCampo(CrearEntradaPerfil("NombreUsuarioInput", "Nombre de usuario"))
            }
        };

        var telefono = CrearEntradaPerfil("NumeroContactoInput", "Teléfono");
        telefono.Keyboard = Keyboard.Telephone;
        var campoTelefono = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(AppResources.Teléfono, "#111111", "#FFFFFF"),
                CrearCampo(telefono)
            }
        };

        var fechaNacimiento = new DatePicker { Format = "dd/MM/yyyy" };
        fechaNacimiento.SetBinding(DatePicker.DateProperty, "FechaNacimientoInput");
        fechaNacimiento.SetAppThemeColor(DatePicker.TextColorProperty,
            BuscarRecurso("VerdeOscuroRX") as Color,
            BuscarRecurso("GrisClaroRX") as Color);
        fechaNacimiento.SetBinding(VisualElement.IsEnabledProperty, "EditandoPerfil");
        var campoFecha = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta("Fecha de nacimiento", "#111111", "#FFFFFF"),
                fechaNacimiento
            }
        };

        var correoAlternativo = CrearEntradaPerfil("CorreoAlternativoInput", "Correo alternativo");
        correoAlternativo.Keyboard = Keyboard.Email;
        var campoCorreoAlternativo = new VerticalStackLayout
        {
            IsVisible = false,
            Children =
            {
                CrearEtiqueta("Correo alternativo", "#777777", "#AFAFAF"),
                CrearCampo(correoAlternativo)
            }
        };

        var cancelarPerfil = CrearBoton("Cancelar", "CancelarEdicionPerfilCommand");
        cancelarPerfil.BackgroundColor = Colors.Gray;
        var guardarPerfil = CrearBoton("Guardar cambios", "GuardarPerfilCommand");
        Grid.SetColumn(guardarPerfil, 1);

        var accionesPerfil = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            Children = { cancelarPerfil, guardarPerfil }
        };
        accionesPerfil.SetBinding(VisualElement.IsVisibleProperty, "EditandoPerfil");

        var infoPersonal = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                cabeceraInfo,
                campoNombre,
                campoUsuario,
                campoTelefono,
                campoFecha,
                campoCorreoAlternativo,
                accionesPerfil
            }
        };

        // Correo electrónico
        var editarCorreo = CrearBoton("Editar", "EditarCorreoCommand");
        editarCorreo.TextTransform = TextTransform.None;
        editarCorreo.SetBinding(VisualElement.IsVisibleProperty, new Binding("EditandoCorreo", converter: invertedBoolConverter));
        Grid.SetColumn(editarCorreo, 1);

        var cabeceraCorreo = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { CrearTitulo(AppResources.CorreoElectrónico), editarCorreo }
        };

        var correoActual = new Label();
        correoActual.SetBinding(Label.TextProperty, "EmailUsuario");
        ColorTema(correoActual, Label.TextColorProperty, "#111111", "#FFFFFF");

        var emailNuevo = new Entry
        {
            Keyboard = Keyboard.Email,
            Placeholder = "nuevo@correo.com"
        };
        emailNuevo.SetBinding(Entry.TextProperty, "EmailNuevoInput");

        var cancelarCorreo = CrearBoton("Cancelar", "CancelarEdicionCorreoCommand");
        cancelarCorreo.BackgroundColor = Colors.Gray;
        var solicitarCambio = CrearBoton("Solicitar cambio", "SolicitarCambioEmailCommand");
        Grid.SetColumn(solicitarCambio, 1);

        var formularioEmailNuevo = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta("Nuevo correo electrónico", "#777777", "#AFAFAF"),
                CrearCampo(emailNuevo),
                new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star)
                    },
                    ColumnSpacing = 10,
                    Margin = new Thickness(0, 10, 0, 0),
                    Children = { cancelarCorreo, solicitarCambio }
                }
            }
        };
        formularioEmailNuevo.SetBinding(VisualElement.IsVisibleProperty, "MostrarFormularioEmailNuevo");

        var instrucciones = new Label();
        instrucciones.SetBinding(Label.TextProperty,
            new Binding("EmailNuevoInput", stringFormat: "Ingresa el código de 4 dígitos que enviamos a {0}"));
        ColorTema(instrucciones, Label.TextColorProperty, "#777777", "#AFAFAF");

        var codigo = new Entry
        {
            Keyboard = Keyboard.Numeric,
            MaxLength = 4,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 22
        };
        codigo.SetBinding(Entry.TextProperty, "CodigoVerificacionInput");

        var cancelarCodigo = CrearBoton("Cancelar", "CancelarEdicionCorreoCommand");
        cancelarCodigo.BackgroundColor = Colors.Gray;
        var verificarCodigo = CrearBoton("Verificar código", "VerificarCodigoCommand");
        Grid.SetColumn(verificarCodigo, 1);

        var verificacionCodigo = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                instrucciones,
                CrearCampo(codigo),
                new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star)
                    },
                    ColumnSpacing = 10,
                    Children = { cancelarCodigo, verificarCodigo }
                }
            }
        };
        verificacionCodigo.SetBinding(VisualElement.IsVisibleProperty, "MostrarVerificacionCodigo");

        var seccionCorreo = new VerticalStackLayout
        {
            Spacing = 14,
            Children = { cabeceraCorreo, correoActual, formularioEmailNuevo, verificacionCodigo }
        };

        // Cuenta
        var seccionCuenta = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                CrearTitulo(AppResources.Cuenta),
                CrearFilaCuenta("\uE8D3", AppResources.Usuario, "NombreUsuario"),
                CrearSeparador(),
                CrearFilaCuenta("\uE86C", AppResources.LicenciaActual, "TipoLicencia"),
                CrearSeparador(),
                CrearFilaCuenta("\uE8DF", AppResources.ConRXDesde, "FechaRegistro")
            }
        };

        var eliminarCuenta = CrearBoton(AppResources.Eliminar_mi_cuenta, "DeleteAccountCommand");
        eliminarCuenta.BackgroundColor = Colors.Red;
        Grid.SetRow(eliminarCuenta, 5);

        var contenido = new VerticalStackLayout
        {
            Padding = new Thickness(10, 20, 10, 0),
            Spacing = 22,
            Children =
            {
                CrearTarjeta(encabezado),
                CrearTarjeta(infoPersonal),
                CrearTarjeta(seccionCorreo),
                CrearTarjeta(seccionCuenta),
                eliminarCuenta
            }
        };

        var scroll = new ScrollView { Content = contenido };
        Grid.SetRow(scroll, 1);

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            Children = { titulo, scroll }
        };
    }

    private object? BuscarRecurso(string key)
    {
        // Page resources win over application resources with the same key.
        if (Resources.TryGetValue(key, out var local))
            return local;

        var app = Application.Current;
        if (app != null && app.Resources.TryGetValue(key, out var global))
            return global;

        // Callers cast with "as Style", so a missing key leaves the control on its default style
        // instead of throwing.
        return null;
    }

    private static void ColorTema(BindableObject elemento, BindableProperty propiedad, string claro, string oscuro)
    {
        // Both strings are parsed as hex colours; the active theme picks the light or dark one.
        elemento.SetAppThemeColor(propiedad, Color.FromArgb(claro), Color.FromArgb(oscuro));
    }

    private static Border CrearTarjeta(View contenido)
    {
        var tarjeta = new Border
        {
            Padding = new Thickness(18),
            Stroke = new SolidColorBrush(Color.FromArgb("#343434")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Content = contenido
        };
        ColorTema(tarjeta, VisualElement.BackgroundColorProperty, "#F7F7F7", "#242424");
        return tarjeta;
    }

    private static Label CrearTitulo(string texto)
    {
        var label = new Label
        {
            Text = texto,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        };
        ColorTema(label, Label.TextColorProperty, "#111111", "#FFFFFF");
        return label;
    }

    private static Label CrearEtiqueta(string texto, string claro, string oscuro)
    {
        var label = new Label { Text = texto };
        ColorTema(label, Label.TextColorProperty, claro, oscuro);
        return label;
    }

    private static Entry CrearEntradaPerfil(string path, string placeholder)
    {
        var entrada = new Entry { Placeholder = placeholder };
        entrada.SetBinding(Entry.TextProperty, path);
        // Profile entries are read-only until EditandoPerfil becomes true.
        entrada.SetBinding(VisualElement.IsEnabledProperty, "EditandoPerfil");
        return entrada;
    }

    private SfTextInputLayout CrearCampo(Entry entrada)
    {
        // Changes the style of the entry it is given, then wraps that entry in the Syncfusion
        // input layout.
        entrada.Style = BuscarRecurso("RxEntryStyle") as Style;
        return new SfTextInputLayout
        {
            Style = BuscarRecurso("RxTextInputLayoutStyle") as Style,
            Content = entrada
        };
    }

    private Button CrearBoton(string texto, string commandPath)
    {
        var boton = new Button
        {
            Text = texto,
            Style = BuscarRecurso("Boton1PRINELOR") as Style
        };
        // The command is resolved by path on the page's binding context, so the path must match a
        // view-model property name.
        boton.SetBinding(Button.CommandProperty, commandPath);
        return boton;
    }

    private static Grid CrearFilaCuenta(string icono, string titulo, string path)
    {
        var iconoLabel = new Label
        {
            Text = icono,
            FontFamily = "MaterialSymbols",
            FontSize = 23
        };
        ColorTema(iconoLabel, Label.TextColorProperty, "#666666", "#BDBDBD");

        var valor = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold
        };
        valor.SetBinding(Label.TextProperty, path);
        ColorTema(valor, Label.TextColorProperty, "#111111", "#FFFFFF");

        var textos = new VerticalStackLayout
        {
            Children = { CrearEtiqueta(titulo, "#777777", "#AFAFAF"), valor }
        };
        Grid.SetColumn(textos, 1);

        // A fixed 36-unit column keeps the icons aligned across rows, whatever the text length.
        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(36)),
                new ColumnDefinition(GridLength.Star)
            },
            Children = { iconoLabel, textos }
        };
    }

    private static BoxView CrearSeparador()
    {
        return new BoxView
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#2A2A2A"),
            Opacity = 0.7
        };
    }
}
