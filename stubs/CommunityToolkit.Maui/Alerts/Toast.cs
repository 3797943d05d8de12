// Stand-in for CommunityToolkit.Maui.Alerts.Toast (not served here): a toast is shown as a console line "[toast] text".
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public sealed class Toast
{
	Toast(string text, ToastDuration duration)
	{
		Text = text;
		Duration = duration;
	}

	public string Text { get; }

	public ToastDuration Duration { get; }

	public static Toast Make(string message, ToastDuration duration = ToastDuration.Short) => new(message, duration);

	public Task Show(CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		Console.WriteLine("[toast] " + Text);
		return Task.CompletedTask;
	}
}
