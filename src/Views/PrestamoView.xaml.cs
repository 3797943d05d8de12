using System.ComponentModel;
using JALRONO.Helpers;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class PrestamoView : ContentPage
{
    readonly PrestamoViewModel _viewModel;
    bool _iniciado;
    bool _mostrandoOmitirFestivos;

    public PrestamoView(PrestamoViewModel vm)
    {
        InitializeComponent();
        _viewModel = vm;
        BindingContext = vm;
        vm.PropertyChanged += ViewModel_PropertyChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // ComandoInicial adds the picker options and loads the credit's fields, so it runs only on
        // the first appearance: a popup closing over the page must not add them twice or undo edits.
        if (_iniciado)
            return;
        _iniciado = true;
        _viewModel.ComandoInicialCommand.Execute(null);
    }

    void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrestamoViewModel.OmitirFestivos))
            MostrarOmitirFestivos();
    }

    // Shows the view model's value without taking it for a toggle by the user.
    void MostrarOmitirFestivos()
    {
        _mostrandoOmitirFestivos = true;
        SwOmitirFestivos.IsToggled = _viewModel.OmitirFestivos;
        _mostrandoOmitirFestivos = false;
    }

    async void SwOmitirFestivos_Toggled(object? sender, ToggledEventArgs e)
    {
        if (_mostrandoOmitirFestivos || e.Value == _viewModel.OmitirFestivos)
            return;
        try
        {
            await _viewModel.ActualizarOmitirFestivos(e.Value);
        }
        catch (Exception ex)
        {
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
        }
        // When the server refused the change the view model keeps its value: show that again.
        MostrarOmitirFestivos();
    }
}
