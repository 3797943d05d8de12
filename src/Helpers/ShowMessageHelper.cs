/*
 * Shows a short toast on the main thread; any exception from creating or showing it is swallowed,
 * so callers never see a failure.
 */
using CommunityToolkit.Maui.Alerts;

namespace JALRONO.Helpers;

public static class ShowMessageHelper
{
	public static async Task ShowMessage(string message)
	{
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			try
			{
				await Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Short)
				   .Show(CancellationToken.None);
				return;
			}
			catch { }
		});
	}
}
