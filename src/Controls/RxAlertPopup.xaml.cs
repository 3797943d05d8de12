/*
 * Shows an alert popup with a title, message and close button, styled by alert type. The
 * constructor picks an icon glyph and two accent colors from the type, then binds the popup to
 * itself so its markup reads these properties. Opening animates the container in, and the button
 * animates it out before closing.
 */
using CommunityToolkit.Maui.Views;
using JALRONO.Helpers.Enums.RX.Helpers;
using JALRONO.Resources.Languages;

namespace JALRONO.Controls;

public partial class RxAlertPopup : Popup
{
	public string Titulo { get; set; }
	public string Mensaje { get; set; }
	public string ButtonText { get; set; } = AppResources.Cerrar ?? "";

	public string IconGlyph { get; set; }
	public Color AccentColor { get; set; }
	public Color AccentBackgroundColor { get; set; }

	public RxAlertPopup(
		string titulo,
		string mensaje,
		RxAlertType tipo)
	{
		InitializeComponent();

		Titulo = titulo;
		Mensaje = mensaje;

		// Info and any other unlisted value fall to the default styling.
		switch (tipo)
		{
			case RxAlertType.Success:
				IconGlyph = "\uE86C"; //check_circle
                AccentColor = Color.FromArgb("#0F5132");
                AccentBackgroundColor = Color.FromArgb("#E6F4EA");
                break;

			case RxAlertType.Warning:
                IconGlyph = "\uE002"; //warning
                AccentColor = Color.FromArgb("#F59E0B");
                AccentBackgroundColor = Color.FromArgb("#FFF4E5");
                break;

			case RxAlertType.Error:
                IconGlyph = "\uE000"; //error
                AccentColor = Color.FromArgb("#DC2626");
                AccentBackgroundColor = Color.FromArgb("#FDECEC");
                break;

			default:
                IconGlyph = "\uE88E"; //info
                AccentColor = Color.FromArgb("#2563EB");
                AccentBackgroundColor = Color.FromArgb("#EAF2FF");
                break;
		}

		// Set after every property is assigned, because these setters raise no change notification
		// and later assignments would not reach the view.
		BindingContext = this;
    }

	async void Popup_Opened(object sender, EventArgs e)
	{
		if (PopupContainer == null)
            return;

		// Start state for both animations below, which run together to full size and opacity over
		// 180 ms.
		PopupContainer.Scale = 0.85;
		PopupContainer.Opacity = 0;

		await Task.WhenAll(
            PopupContainer.FadeToAsync(1, 180),
            PopupContainer.ScaleToAsync(1, 180, Easing.CubicOut));
    }

	async void OnAceptarClicked(object sender, EventArgs e)
	{
        if (PopupContainer == null)
        {
            await CloseAsync();
            return;
        }

        // Shrink and fade run one after the other, 120 ms each, so closing takes about 240 ms.
        await PopupContainer.ScaleToAsync(0.85, 120);
        await PopupContainer.FadeToAsync(0, 120);

        await CloseAsync();
    }

}
