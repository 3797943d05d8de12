/*
 * Builds the cash-closing page in code: date pickers, a collector picker, groups of labels, a busy
 * indicator and two command buttons, stacked in a scrolling column. Each control is bound by
 * property name to whatever object is the page's BindingContext, so values, visibility and
 * commands come from a CierreCajaViewModel once one is assigned; until then the bindings have no
 * source and the controls show their defaults.
 */
using Newtonsoft.Json;
using JALRONO.Helpers;
using JALRONO.Models;
using JALRONO.ViewModels;
using Syncfusion.Maui.ListView;

namespace JALRONO.Views;

public partial class CierreCajaView : ContentPage
{
    /// <summary>
    /// Yields null when BindingContext is absent or of another type, so any caller must check
    /// before use.
    /// </summary>
    CierreCajaViewModel? ViewModel => this.BindingContext as CierreCajaViewModel;

    public CierreCajaView()
    {
        // Runs first; ConstruirContenido then assigns Content, replacing whatever content the page
        // held.
        InitializeComponent();
        ConstruirContenido();
    }

    void ConstruirContenido()
    {
        // Two-way, so a change to the page title is also pushed back into the view model's Title.
        this.SetBinding(TitleProperty, nameof(CierreCajaViewModel.Title), BindingMode.TwoWay);

        var fechaInicial = new DatePicker();
        // Two-way, so the user's chosen date flows back into FechaInicial; FechaFinal below works
        // the same way.
        fechaInicial.SetBinding(DatePicker.DateProperty, nameof(CierreCajaViewModel.FechaInicial), BindingMode.TwoWay);

        var fechaFinal = new DatePicker();
        fechaFinal.SetBinding(DatePicker.DateProperty, nameof(CierreCajaViewModel.FechaFinal), BindingMode.TwoWay);

        // Shown only while IsVisiblePickerCobradores is true; the entry picked from
        // ListaCobradores is written back to CobradorSeleccionado.
        var pickerCobradores = new Picker();
        pickerCobradores.SetBinding(IsVisibleProperty, nameof(CierreCajaViewModel.IsVisiblePickerCobradores));
        pickerCobradores.SetBinding(Picker.ItemsSourceProperty, nameof(CierreCajaViewModel.ListaCobradores));
        pickerCobradores.SetBinding(Picker.SelectedItemProperty, nameof(CierreCajaViewModel.CobradorSeleccionado), BindingMode.TwoWay);

        // Using nameof keeps each binding path tied to an existing view-model property, so
        // renaming a property updates the path at compile time instead of silently breaking the
        // binding.
        var ultimoCierreCaja = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(nameof(CierreCajaViewModel.TituloUltimaBase)),
                CrearEtiqueta(nameof(CierreCajaViewModel.ValorUltimaBase)),
                CrearEtiqueta(nameof(CierreCajaViewModel.FechaUltimaBase))
            }
        };
        // One flag shows or hides the whole group; estimadoCobrar and cierreDeCaja follow the same
        // pattern.
        ultimoCierreCaja.SetBinding(IsVisibleProperty, nameof(CierreCajaViewModel.IsVisibleUltimoCierreCaja));

        var estimadoCobrar = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(nameof(CierreCajaViewModel.TextoEstimadoCobrar)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalEstimadoCobrarHoy))
            }
        };
        estimadoCobrar.SetBinding(IsVisibleProperty, nameof(CierreCajaViewModel.IsVisibleEstimadoCobrar));

        // Has no visibility binding, so these nine totals are always shown.
        var totales = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalEfectivo)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalTransferencia)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalPagosPorFecha)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalPrestamosPorFecha)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalGastosPorFecha)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalPagosInteresMoraPorFecha)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalSeguros)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalRecibido)),
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalEntregado))
            }
        };

        // Both properties follow IsBusy, so the spinner runs and takes space only while busy.
        var indicador = new ActivityIndicator();
        indicador.SetBinding(ActivityIndicator.IsRunningProperty, nameof(CierreCajaViewModel.IsBusy));
        indicador.SetBinding(IsVisibleProperty, nameof(CierreCajaViewModel.IsBusy));

        var botonCalcular = new Button();
        // A bound command also controls whether the button is enabled, through its CanExecute.
        botonCalcular.SetBinding(Button.CommandProperty, nameof(CierreCajaViewModel.CalcultarTotalesCommand));

        var botonCerrarCaja = new Button();
        botonCerrarCaja.SetBinding(Button.CommandProperty, nameof(CierreCajaViewModel.CerrarCajaCommand));

        var cierreDeCaja = new VerticalStackLayout
        {
            Children =
            {
                CrearEtiqueta(nameof(CierreCajaViewModel.TotalNuevaCaja)),
                botonCerrarCaja
            }
        };
        cierreDeCaja.SetBinding(IsVisibleProperty, nameof(CierreCajaViewModel.IsVisibleCierreDeCaja));

        var raiz = new VerticalStackLayout
        {
            Children =
            {
                fechaInicial,
                fechaFinal,
                pickerCobradores,
                ultimoCierreCaja,
                estimadoCobrar,
                totales,
                indicador,
                botonCalcular,
                cierreDeCaja,
                CrearEtiqueta(nameof(CierreCajaViewModel.NombreMenu))
            }
        };

        // The ScrollView lets the tall column be scrolled when it exceeds the screen height.
        Content = new ScrollView { Content = raiz };
    }

    static Label CrearEtiqueta(string ruta)
    {
        var etiqueta = new Label();
        // The path resolves against the BindingContext the label inherits from the page;
        // Label.Text binds one-way by default, so labels only display values.
        etiqueta.SetBinding(Label.TextProperty, ruta);
        return etiqueta;
    }
}
