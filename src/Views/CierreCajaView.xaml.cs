/*
 * Binds the page to the injected view model and runs its initial command each time the page
 * appears. It clears the view model's totals when the date or the picker selection changes, and
 * shows any exception's message in an alert.
 */
using JALRONO.ViewModels;
using System.ComponentModel;
namespace JALRONO.Views;

public partial class CierreCajaView : ContentPage
{
    CierreCajaViewModel _viewModel;
    public CierreCajaView(CierreCajaViewModel vm)
    {
        InitializeComponent();

        _viewModel = vm;
        BindingContext = vm;

    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This runs on every appearance, not only the first, so returning to the page triggers it
        // again.
        _viewModel.ComandoInicialCommand.Execute(null);
       
    }

    async void DatePickerField_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      
        try
        {


            // PropertyChanged fires for any picker property, so only a Date change clears the
            // totals.
            if (e.PropertyName != "Date")
                return;

            if (_viewModel != null)
            {
                _viewModel.LimpiarValoresTotalesCommand.Execute(null);
               
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Error", ex.Message, "Ok");
        }
    }

    private void Picker_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            _viewModel.LimpiarValoresTotalesCommand.Execute(null);
        }
        catch (Exception ex)
        {
            DisplayAlert("Error",ex.Message,"Ok");
        }
        
    }

    private void SetBannerId()
    {
    }
}
