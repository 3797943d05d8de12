/*
 * Shows an alert with an "Aceptar" button on the Shell's current page, falling back to the first
 * window's page; with neither it returns silently.
 */
using JALRONO.Helpers.Enums;

namespace JALRONO.Helpers;

public static class RxAlertHelper
{
	public static async Task ShowAlertAsync(string title, string message, RxAlertType type = RxAlertType.Success)
	{
		Page? page = Shell.Current?.CurrentPage
					?? Application.Current?.Windows.FirstOrDefault()?.Page;

		if (page != null)
			await page.DisplayAlertAsync(title, message, "Aceptar");
	}
}
