/*
 * Code-behind that keeps a radio-button group and the view model's MetodoPago in step: on
 * appearing it runs the initial command and checks the matching button, and a newly checked button
 * writes its Value back.
 */
using JALRONO.ViewModels;
using System.Linq;

namespace JALRONO.Views;

public partial class EditPagoView : ContentPage
{
    EditPagoViewModel _viewModel;

    public EditPagoView(EditPagoViewModel vm)
    {
        InitializeComponent();

        _viewModel = vm;
        this.BindingContext = vm;

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.ComandoInicialCommand.Execute(null);
        // Runs after the command so the buttons reflect MetodoPago as it stands afterwards.
        SincronizarMetodoPago();
    }

    void SetBannerId() { }

    void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Only the newly checked button acts, so the event from the unchecked button is ignored.
        if (sender is RadioButton radio && e.Value)
        {
            if (BindingContext is EditPagoViewModel vm)
            {
                vm.MetodoPago = radio.Value?.ToString();
            }
        }
    }

    void SincronizarMetodoPago()
    {
        if (BindingContext is EditPagoViewModel vm)
        {
            foreach (var rb in MetodoPagoLayout.Children.OfType<RadioButton>())
            {
                // A button with a null Value is checked when MetodoPago is null, since both sides
                // compare as null.
                rb.IsChecked = rb.Value?.ToString() == vm.MetodoPago;
            }
        }
    }
}
