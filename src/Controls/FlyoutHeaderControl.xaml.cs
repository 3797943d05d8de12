/*
 * Fills the flyout header from saved preferences: the upper-cased name for the "Jefe" role or the
 * logged-in user otherwise, a logo, and a cut-off date hidden for "Jefe" with a "gratis" licence.
 */
using JALRONO.Resources.Languages;

namespace JALRONO.Controls;

public partial class FlyoutHeaderControl : StackLayout
{	
	public FlyoutHeaderControl()
	{
		// Must run first, since it creates the labels and image set below.
		InitializeComponent();
		lblUserName.Text = Preferences.Get("PreRolLogueado", "") == "Jefe" ? Preferences.Get("PreNombreUsuario", "").ToUpper() : Preferences.Get("PreUsuarioLogueado", "");
		imglogo.Source = "logoblanco.png";
		// Falls back to today's date when no cut-off date is stored.
		var fechaCorte = Preferences.Get("PreFechaCorte", DateTime.Now.Date);
		lblFechaCorte.Text = AppResources.Fecha_de_corte + " " + fechaCorte.ToString("dddd d MMM yyyy");
		if (Preferences.Get("PreRolLogueado", string.Empty) == "Jefe" && Preferences.Get("PreTipoLicencia", string.Empty) == "gratis")
		{
			lblFechaCorte.IsVisible = false;
		}
	}
}
