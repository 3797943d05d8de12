/*
 * Builds a data-entry page entirely in code, with each control bound by property name to the view
 * model rather than holding its own values. The constructor first lays out the controls and then
 * assigns the view model as binding context, which is when all the bindings resolve. The view
 * model also decides whether the position and route sections are visible, what the button says and
 * which command it runs.
 */
using JALRONO.ViewModels;
namespace JALRONO.Views;
public partial class ClienteView : ContentPage
{
	public ClienteView(ClienteViewModel vm)
	{
        // Bindings created here have no source yet; they pick up their values when the binding
        // context is assigned on the next line.
        BuildLayout();
        BindingContext = vm;
    }

    private void BuildLayout()
    {
        // The title binding is set on the page itself, so the title changes whenever the view
        // model reports a change to Title.
        this.SetBinding(TitleProperty, nameof(ClienteViewModel.Title));

        var numDocumentoEntry = new Entry();
        numDocumentoEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.NumDocumento));

        var nombresEntry = new Entry();
        nombresEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.Nombres));

        var apellidosEntry = new Entry();
        apellidosEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.Apellidos));

        var direccionEntry = new Entry();
        direccionEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.Direccion));

        var numeroContactoEntry = new Entry();
        numeroContactoEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.NumeroContacto));

        var notaEditor = new Editor();
        notaEditor.SetBinding(Editor.TextProperty, nameof(ClienteViewModel.Nota));

        var posicionEntry = new Entry();
        posicionEntry.SetBinding(Entry.TextProperty, nameof(ClienteViewModel.PosicionCliente));

        // The entry sits inside its own layout so that a single binding can show or hide the whole
        // section.
        var posicionLayout = new VerticalStackLayout { Children = { posicionEntry } };
        posicionLayout.SetBinding(IsVisibleProperty, nameof(ClienteViewModel.IsVisiblePosicion));

        var rutasPicker = new Picker();
        rutasPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ClienteViewModel.ListaRutas));
        // The picker takes its items from the route list and writes the chosen item back to the
        // selected-route property.
        rutasPicker.SetBinding(Picker.SelectedItemProperty, nameof(ClienteViewModel.RutaSeleccionada));

        var rutasLayout = new VerticalStackLayout { Children = { rutasPicker } };
        rutasLayout.SetBinding(IsVisibleProperty, nameof(ClienteViewModel.IsVisibleRutas));

        var guardarButton = new Button();
        guardarButton.SetBinding(Button.TextProperty, nameof(ClienteViewModel.TextoBoton));
        // The button runs whatever command the view model exposes, and its enabled state follows
        // that command's CanExecute.
        guardarButton.SetBinding(Button.CommandProperty, nameof(ClienteViewModel.CrearActualizarClienteCommand));

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    numDocumentoEntry,
                    nombresEntry,
                    apellidosEntry,
                    direccionEntry,
                    numeroContactoEntry,
                    notaEditor,
                    posicionLayout,
                    rutasLayout,
                    guardarButton
                }
            }
        };
    }
}
