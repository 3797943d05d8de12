namespace JALRONO.Views;

public partial class PagoView : ContentPage
{
    private ViewModels.PagoViewModel _viewModel;
    public PagoView(ViewModels.PagoViewModel vm)
    {
        InitializeComponent();
        this._viewModel = vm;
        BindingContext = vm;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs every time the page is shown, so the start-up command runs again on
        // each return.
        _viewModel.ComandoInicialCommand.Execute(null);
    }
    private void TipoPago_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Unchecking also raises CheckedChanged, so switching options fires twice; only the newly
        // checked button triggers the selection.
        if (!e.Value) return;
        if (sender is RadioButton)
        {
            _viewModel.SeleccionarTipoPago();
        }
    }

    private void MetodoPago_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // 1. Convertir el remitente a RadioButton
        var radioButton = sender as RadioButton;

        // 2. Verificar si el RadioButton se acaba de marcar (e.Value es true)
        if (radioButton != null && e.Value)
        {
            // 3. Obtener el ViewModel del BindingContext de la página
            var viewModel = this.BindingContext as ViewModels.PagoViewModel;

            // 4. Asignar el valor del RadioButton a la propiedad MetodoPago
            if (viewModel != null)
            {
                // A button without a Value leaves MetodoPago null.
                viewModel.MetodoPago = radioButton.Value?.ToString();
            }
        }
    }
}
