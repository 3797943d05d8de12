/*
 * Backs a page whose view model is injected and used as its binding context; each time the page
 * appears it runs the view model's initial command, and each date picker change clears the list,
 * showing any exception message in an alert.
 */
using JALRONO.Models;
using JALRONO.ViewModels;
using System;
using JALRONO.Resources.Languages;
using CommunityToolkit.Maui.Converters;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using Syncfusion.Maui.Inputs;
namespace JALRONO.Views;

public partial class ListaGastosView : ContentPage
{
    ListaGastosViewModel _viewModel;

    public ListaGastosView(ListaGastosViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing fires on every return to the page, so the initial command runs again each
        // time.
        _viewModel.ComandoInicialCommand.Execute(null);
    }

    private async void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
        try
        {
            // InitializeComponent runs before _viewModel is assigned, so an event raised while it
            // runs would find the field null.
            if (_viewModel != null)
            {
                _viewModel.LimpiarListaCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            await RxAlertHelper.ShowAlertAsync("Error", ex.Message, RxAlertType.Success);
        }
    }

    private void SetBannerId()
    {
    }
}
