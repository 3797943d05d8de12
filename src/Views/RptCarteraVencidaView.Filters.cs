using JALRONO.Models;
using JALRONO.ViewModels;
using JALRONO.Helpers;
using JALRONO.Helpers.View_Helpers.ReportsHelpers;
#if !WINDOWS
using System.Text;
#endif
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
#endif

namespace JALRONO.Views;

[QueryProperty(nameof(FromMenuLateral), "FromMenuLateral")]
[QueryProperty(nameof(EmpleadoParam), "Empleado")]
[QueryProperty(nameof(IdSucursalActiva), "IdSucursalActiva")]
public partial class RptCarteraVencidaView : ContentPage
{
    public bool FromMenuLateral { get; set; } = false;
    public string EmpleadoParam { get; set; } = string.Empty;
    public string IdSucursalActiva { get; set; } = string.Empty;

    private CarteraVencidaConfig? _report;
    private bool _filtroErrorMostrado;

    private void MostrarErrorFiltro(string mensaje)
    {
        if (_filtroErrorMostrado) return;
        _filtroErrorMostrado = true;
        MauiPopup.DisplayAlert("ERROR", mensaje, "CERRAR", true);
    }

    public RptCarteraVencidaView()
    {
        InitializeComponent();
        _report = new CarteraVencidaConfig(ref StatusText, () => FromMenuLateral);
        BindingContext = _report;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (Application.Current?.MainPage is AppShell main)
            main.HideTopNav();

#if WINDOWS
        var mauiWindow = Application.Current!.Windows[0]!.Handler!.PlatformView as Microsoft.UI.Xaml.Window;
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(mauiWindow);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            if (mauiWindow != null)
            {
                mauiWindow.SizeChanged -= OnMainWindowSizeChanged;
                mauiWindow.SizeChanged += OnMainWindowSizeChanged;
            }

            ConfigurarResponsividad();
        }
#endif

        _ = OnAppearingAsync();
    }

    protected override void OnDisappearing()
    {
#if WINDOWS
        var mauiWindow = Application.Current!.Windows[0]!.Handler!.PlatformView as Microsoft.UI.Xaml.Window;
        if (mauiWindow != null)
            mauiWindow.SizeChanged -= OnMainWindowSizeChanged;
#endif
        base.OnDisappearing();
    }

    private async Task OnAppearingAsync()
    {
        var sucursales = await App.SqliteRepository.GetAllSucursales();
        var sucursal = sucursales
            .FirstOrDefault(s => s.Id.ToString() == IdSucursalActiva);

        if (_report is not null && sucursal is not null)
            _report.Sucursal = sucursal;

        if (_report is not null)
            _ = _report.ObtenerReporte();
    }

    private async void OnSelect_Cobrador(object sender, EventArgs e)
    {
        string empName = string.Empty;

        if (sender is Button btn)
            empName = btn.Text;

        var emps = await _report.ObtenerClientes(_report.ListaEmpleados);
        var emp  = emps.FirstOrDefault(e => e.Nombre == empName);

        if (emp is not null)
            _report!.EmpleadoSeleccionado = emp;

        await _report!.ConsultarCarteraVencidaAsync();
    }

    private async void OnConsultarAvanzado_Clicked(object sender, EventArgs e)
    {
        await SbRegisiter.IsOpen
            ? SbRegisiter.Close()
            : SbRegisiter.Open();
    }

    private async void OnAplicar_Clicked(object sender, EventArgs e)
    {
        if (_report is null) return;

        StatusText.IsVisible = true;
        StatusText.Text = "APLICANDO FILTROS, ESPERE UN MOMENTO...";

        if (IsBusy) return;
        IsBusy = true;

        string empName = AvancedPicker.SelectedItem?.ToString() ?? string.Empty;

        var emps = await _report.ObtenerClientes(_report.ListaEmpleados);
        var emp  = emps.FirstOrDefault(e => e.Nombre == empName);

        if (emp is not null)
            _report!.EmpleadoSeleccionado = emp;

        var data = await _report.ConsultarCarteraVencidaAsync();
        _filtroErrorMostrado = false;
        var filterData = data
            .AsQueryable()
            .Where(d => GetFilterPredicate(d) == true)
            .ToList();

        _report!.ListCarteraVencidaDetalle.Clear();
        _report.ListCarteraVencidaDetalle.AddRange(filterData);

        StatusText.IsVisible = false;
        IsBusy = false;
    }

    private bool GetFilterPredicate(RptCarteraVencidaDetalleModel d)
    {
        if (ChkSaldoMinima.IsChecked)
        {
            if (!Validations.ValidateDecimals(SaldoMinimoEntry.Text))
            {
                MostrarErrorFiltro("EL FORMATO EN SALDO MINIMA ES INCORRECTO");
                return false;
            }

            decimal saldoMin = decimal.Parse(SaldoMinimoEntry.Text ?? "0");
            if (d.SaldoPrestamo < (double)saldoMin) return false;
        }

        if (ChkSaldoMaxima.IsChecked)
        {
            if (!Validations.ValidateDecimals(SaldoMaximoEntry.Text))
            {
                MostrarErrorFiltro("EL FORMATO EN SALDO MAXIMA ES INCORRECTO");
                return false;
            }

            decimal saldoMax = decimal.Parse(SaldoMaximoEntry.Text ?? "0");
            if (d.SaldoPrestamo > (double)saldoMax) return false;
        }

        if (ChkDireccion.IsChecked)
        {
            if (string.IsNullOrWhiteSpace(DireccionEntry.Text))
            {
                MostrarErrorFiltro("INGRESE UN TEXTO EN DIRECCION (Sugerencia: Intente con una letra)");
                return false;
            }

            if (!string.Concat(d.DireccionCliente).ToUpper().Contains(DireccionEntry.Text.ToUpper()))
                return false;
        }

        if (ChkNumero.IsChecked)
        {
            if (string.IsNullOrWhiteSpace(NumeroClienteEntry.Text))
            {
                MostrarErrorFiltro("INGRESE UN TEXTO EN NUMERO (Sugerencia: Intente con un numero)");
                return false;
            }

            if (!string.Concat(d.NumeroContactoCliente).ToUpper().Contains(NumeroClienteEntry.Text.ToUpper()))
                return false;
        }

        if (ChkRuta.IsChecked)
        {
            if (string.IsNullOrWhiteSpace(RutaEntry.Text))
            {
                MostrarErrorFiltro("INGRESE UN TEXTO EN RUTA (Sugerencia: Intente con una letra)");
                return false;
            }

            if (!string.Concat(d.NombreRuta).ToUpper().Contains(RutaEntry.Text.ToUpper()))
                return false;
        }

        if (ChkFolio.IsChecked)
        {
            if (string.IsNullOrWhiteSpace(FolioEntry.Text))
            {
                MostrarErrorFiltro("INGRESE UN TEXTO EN FOLIO (Sugerencia: Intente con un numero)");
                return false;
            }

            if (!string.Concat(d.IdPrestamo).ToUpper().Contains(FolioEntry.Text.ToUpper()))
                return false;
        }

        if (ChkDiasMora.IsChecked)
        {
            if (!string.IsNullOrWhiteSpace(DiasMoraEntry.Text))
            {
                if (!int.TryParse(DiasMoraEntry.Text, out int dias) || dias <= 0)
                {
                    MostrarErrorFiltro("INGRESE SOLO UN NUMERO POSITIVO EN LA CONSULTA");
                    return false;
                }

                if (d.DiasDeMora < dias) return false;
            }
            else
            {
                return true;
            }
        }

        return true;
    }

    private async void OnLimpFiltros_Clicked(object sender, EventArgs e)
    {
        string empName = string.Empty;

        StatusText.IsVisible = true;
        StatusText.Text = "ELIMINANDO FILTROS...";

        if (sender is Button btn) empName = btn.Text;

        ClearFiltersEntries();
        if (_report is not null)
            _report.ListCarteraVencidaDetalle.Clear();

        if (IsBusy) return;
        IsBusy = true;

        var emps = await _report.ObtenerClientes(_report.ListaEmpleados);
        var emp  = emps.FirstOrDefault(e => e.Nombre == empName);

        if (emp is not null)
            _report!.EmpleadoSeleccionado = emp;

        await _report.ObtenerReporte();

        AvancedPicker.SelectedItem = _report.EmpleadoSeleccionado;

        StatusText.IsVisible = false;
        IsBusy = false;
    }

    private void OnRemoverFiltro_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;

        switch (btn.Text)
        {
            case "Restar": ChkSaldoMinima.IsChecked = false; SaldoMinimoEntry.Text = null; SaldoMinimoEntry.IsEnabled = false; break;
            case "Sumar":  ChkSaldoMaxima.IsChecked = false; SaldoMaximoEntry.Text = null; SaldoMaximoEntry.IsEnabled = false; break;
            case "Home":   ChkDireccion.IsChecked   = false; DireccionEntry.Text   = null; DireccionEntry.IsEnabled   = false; break;
            case "SMS":    ChkNumero.IsChecked      = false; NumeroClienteEntry.Text = null; NumeroClienteEntry.IsEnabled = false; break;
            case "Truck":  ChkRuta.IsChecked        = false; RutaEntry.Text         = null; RutaEntry.IsEnabled         = false; break;
            case "Folder": ChkFolio.IsChecked       = false; FolioEntry.Text        = null; FolioEntry.IsEnabled        = false; break;
            case "Clock":  ChkDiasMora.IsChecked    = false; DiasMoraEntry.Text     = null; DiasMoraEntry.IsEnabled     = false; break;
        }
    }

    private void ClearFiltersEntries()
    {
        _report?.ListCarteraVencidaDetalle.Clear();

        ChkSaldoMaxima.IsChecked = ChkSaldoMinima.IsChecked = false;
        ChkDireccion.IsChecked   = ChkNumero.IsChecked      = false;
        ChkRuta.IsChecked        = ChkFolio.IsChecked       = false;
        ChkDiasMora.IsChecked    = false;

        SaldoMinimoEntry.Text   = SaldoMaximoEntry.Text   = null;
        DireccionEntry.Text     = NumeroClienteEntry.Text  = null;
        RutaEntry.Text          = FolioEntry.Text          = null;
        DiasMoraEntry.Text      = null;

        SaldoMinimoEntry.IsEnabled = SaldoMaximoEntry.IsEnabled = false;
        DireccionEntry.IsEnabled   = NumeroClienteEntry.IsEnabled = false;
        RutaEntry.IsEnabled        = FolioEntry.IsEnabled          = false;
        DiasMoraEntry.IsEnabled    = false;
    }

    private async void OnChkBox_Checked(object sender, CheckedChangedEventArgs e)
    {
        if (sender is not CheckBox cb) return;

        switch (cb.StyleId)
        {
            case "Restar": SaldoMinimoEntry.IsEnabled  = cb.IsChecked; break;
            case "Sumar":  SaldoMaximoEntry.IsEnabled  = cb.IsChecked; break;
            case "Home":   DireccionEntry.IsEnabled    = cb.IsChecked; break;
            case "SMS":    NumeroClienteEntry.IsEnabled = cb.IsChecked; break;
            case "Truck":  RutaEntry.IsEnabled          = cb.IsChecked; break;
            case "Folder": FolioEntry.IsEnabled         = cb.IsChecked; break;
            case "Clock":  DiasMoraEntry.IsEnabled      = cb.IsChecked; break;
        }
    }

    private async void OnpdfClicked(object sender, EventArgs e)
    {
        if (_report is null)
        {
            MauiPopup.DisplayAlert(
                "HA OCURRIDO UN ERROR",
                "HA OCURRIDO UN ERROR, ASEGURESE DE QUE SE HALLE CARGADO EL REPORTE O REINICIE LA APP E INTENTE LUEGO EN UNOS MINUTOS.",
                "CERRAR", true);
            return;
        }

#if ANDROID || IOS
        await ConvertirExcelAPdfNativo(_report.ExcelFile);
#elif WINDOWS
        MauiPopup.DisplayAlert(
            "ADVERTENCIA",
            "ESTA FUNCION SOLO ESTA DISPONIBLE PARA DISPOSITIVOS MOVILES, ANDROID E IOS",
            "CERRAR", true);
#endif
    }

#if ANDROID || IOS
    private async Task ConvertirExcelAPdfNativo(byte[] excelBytes)
    {
        try
        {
            byte[] pdfBytes = ExcelToPdfConverter.ConvertToPdf(excelBytes, null);

            if (pdfBytes.Length == 0)
                throw new Exception("El archivo PDF está vacío.");

            if (pdfBytes[0] != 0x25 || pdfBytes[1] != 0x50 || pdfBytes[2] != 0x44 || pdfBytes[3] != 0x46)
            {
                string error = Encoding.UTF8.GetString(pdfBytes.Take(500).ToArray());
                throw new Exception($"El archivo no es un PDF válido. Error: {error}");
            }

            string fileName = $"Reporte_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.pdf";

            bool exito = await GuardarPdfAsync(pdfBytes, fileName, "application/pdf");

            if (!exito)
                throw new Exception("El usuario canceló el guardado o ocurrió un error al escribir el archivo.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error en ConvertirExcelAPdfNativo: {ex}");
            await Application.Current?.MainPage?.DisplayAlert("Error", ex.Message, "OK");
        }
    }
#endif
}
