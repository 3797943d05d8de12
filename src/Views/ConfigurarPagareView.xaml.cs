using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class ConfigurarPagareView : ContentPage
{
    public ConfigurarPagareView(ConfigurarPagareViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    /// <summary>
    /// Loads on every appearance, not only the first; async void is required by the override.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (BindingContext is ConfigurarPagareViewModel vm)
        {
            await vm.CargarPlantillaPagareCommand.ExecuteAsync(null);
        }
    }

    private void Variable_Tapped(object? sender, TappedEventArgs e)
    {
        // El CommandParameter es la variable (tipo string)
        if (e.Parameter is not string variable || string.IsNullOrWhiteSpace(variable))
            return;

        // Null text counts as empty, so insertion starts at position 0.
        var text = EditorTextoPagare.Text ?? string.Empty;

        var pos = EditorTextoPagare.CursorPosition;
        // Insert throws on an out-of-range index, so such a cursor appends the variable at the
        // end.
        if (pos < 0 || pos > text.Length)
            pos = text.Length;

        var nuevoTexto = text.Insert(pos, variable);

        // 1) Actualiza el editor inmediatamente (UI)
        EditorTextoPagare.Text = nuevoTexto;

        // 2) Sincroniza el ViewModel (por seguridad)
        if (BindingContext is ConfigurarPagareViewModel vm)
            vm.TextoPagare = nuevoTexto;

        // 3) Mueve el cursor después de la variable insertada
        EditorTextoPagare.CursorPosition = pos + variable.Length;
    }
}
