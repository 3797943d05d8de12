/*
 * Builds the summary section of the financial report page in code: a vertical column of seven
 * indicator rows followed by an export button. Each row pairs a fixed title, a value label bound
 * to one view-model property, and an info button whose command receives that property's name. None
 * of the bindings names a source, so they all resolve against the BindingContext that the section
 * inherits.
 */
using JALRONO.Models;
using JALRONO.ViewModels;

namespace JALRONO.Views;

public partial class RptResumenFinancieroView : ContentPage
{
    /// <summary>
    /// Each call builds a new set of controls and bindings, and returns the column without
    /// attaching it anywhere.
    /// </summary>
    private View CrearIndicadoresResumen()
    {
        var indicadores = new VerticalStackLayout { Spacing = 10 };

        var lblTotalGastos = new Label();
        // The typed lambda is checked at compile time against RptResumenFinancieroViewModel, so
        // renaming the property breaks the build instead of silently blanking the label.
        lblTotalGastos.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.TotalGastos);
        // nameof keeps the info button's parameter in step with the bound property; for example,
        // this row sends the string TotalGastos to InformacionCommand.
        indicadores.Children.Add(CrearIndicador("Total de gastos", nameof(RptResumenFinancieroViewModel.TotalGastos), lblTotalGastos));

        var lblCreditosActivos = new Label();
        lblCreditosActivos.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.CantidadCreditosActivos);
        indicadores.Children.Add(CrearIndicador("Créditos activos", nameof(RptResumenFinancieroViewModel.CantidadCreditosActivos), lblCreditosActivos));

        var lblSaldoCartera = new Label();
        lblSaldoCartera.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.SaldoTotalCartera);
        indicadores.Children.Add(CrearIndicador("Saldo total de cartera", nameof(RptResumenFinancieroViewModel.SaldoTotalCartera), lblSaldoCartera));

        var lblTotalClientes = new Label();
        lblTotalClientes.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.TotalClientes);
        indicadores.Children.Add(CrearIndicador("Total de clientes", nameof(RptResumenFinancieroViewModel.TotalClientes), lblTotalClientes));

        var lblClientesNuevos = new Label();
        lblClientesNuevos.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.ClientesNuevos);
        indicadores.Children.Add(CrearIndicador("Clientes nuevos", nameof(RptResumenFinancieroViewModel.ClientesNuevos), lblClientesNuevos));

        var lblEntradasCaja = new Label();
        lblEntradasCaja.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.TotalEntradasCaja);
        indicadores.Children.Add(CrearIndicador("Entradas de caja", nameof(RptResumenFinancieroViewModel.TotalEntradasCaja), lblEntradasCaja));

        var lblSalidasCaja = new Label();
        lblSalidasCaja.SetBinding(Label.TextProperty, static (RptResumenFinancieroViewModel vm) => vm.TotalSalidasCaja);
        indicadores.Children.Add(CrearIndicador("Salidas de caja", nameof(RptResumenFinancieroViewModel.TotalSalidasCaja), lblSalidasCaja));

        var btnExportarExcel = new Button { Text = "Exportar a Excel" };
        // The cast makes the lambda return ICommand, which is the type Button.CommandProperty
        // holds.
        btnExportarExcel.SetBinding(Button.CommandProperty, static (RptResumenFinancieroViewModel vm) => (System.Windows.Input.ICommand)vm.ExportarExcelCommand);
        indicadores.Children.Add(btnExportarExcel);

        return indicadores;
    }

    /// <summary>
    /// Static and stateless: the caller creates and binds lblValor, and this method only places it
    /// between the title and the info button, in that left-to-right order.
    /// </summary>
    private static View CrearIndicador(string titulo, string parametro, Label lblValor)
    {
        var btnInformacion = new Button { Text = "i", CommandParameter = parametro };
        // Every info button binds to the same InformacionCommand, so rows differ only by their
        // CommandParameter.
        btnInformacion.SetBinding(Button.CommandProperty, static (RptResumenFinancieroViewModel vm) => (System.Windows.Input.ICommand)vm.InformacionCommand);

        var indicador = new HorizontalStackLayout { Spacing = 8 };
        indicador.Children.Add(new Label { Text = titulo });
        indicador.Children.Add(lblValor);
        indicador.Children.Add(btnInformacion);
        return indicador;
    }
}
