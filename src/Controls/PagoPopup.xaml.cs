/*
 * Collects a payment amount, note and method in a popup and hands the result to whoever awaits the
 * task. The constructor fills the amount from the average installment and binds the view to the
 * popup itself. Accept completes the task with the parsed values and closes; Cancel completes it
 * with null and closes.
 */
using System.Threading.Tasks;
using Syncfusion.Maui.Popup;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Resources.Languages;

namespace JALRONO.Controls;

public partial class PagoPopup : SfPopup
{
    /// <summary>
    /// Completed through TrySetResult, so only the first accept or cancel sets the result; a null
    /// result means the popup was cancelled.
    /// </summary>
    public TaskCompletionSource<(decimal Monto, string? Nota, string? Metodo)?> TaskCompletionSource { get; }
    public string Monto { get; set; }
    public string Nota { get; set; }
    public string MetodoPago { get; set; } = "Efectivo";

    public PagoPopup(decimal cuotaPromedio)
	{
		InitializeComponent();

        // Invariant two-decimal text, e.g. 150.5m becomes "150.50".
        Monto = cuotaPromedio.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        Nota = string.Empty;

        this.BindingContext = this;
        TaskCompletionSource = new TaskCompletionSource<(decimal Monto, string? Nota, string? Metodo)?>();
	}

    private async void OnAcceptClicked(object sender, EventArgs e)
    {
        // Commas become dots, so "12,5" parses as 12.5; zero is accepted, while negative or
        // unparsable input shows a warning and leaves the popup open.
        if (decimal.TryParse(Monto?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var montoFinal) && montoFinal >= 0)
        {
            TaskCompletionSource.TrySetResult((montoFinal, Nota ?? "", MetodoPago));
            IsOpen = false;
        }
        else
        {
            await RxAlertHelper.ShowAlertAsync("Error", AppResources.Ingrese_un_monto_válido, RxAlertType.Warning);
        }
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        TaskCompletionSource.TrySetResult(null);
        IsOpen = false;
    }

    private void MetodoPago_CheckedChanged(object sender, Syncfusion.Maui.Buttons.CheckedChangedEventArgs e)
    {
        var radio = e.CurrentItem;
        if (radio != null && radio.IsChecked)
        {
            MetodoPago = radio.Value?.ToString() ?? "Efectivo";
        }
    }
}
