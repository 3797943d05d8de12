// Stand-in for CommunityToolkit.Maui.Views.Popup (not served here): ShowPopupAsync shows the popup as a modal page on the current window until CloseAsync gives back its result.
using Syncfusion.Maui.Popup;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
	public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
		BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

	PopupPage? _page;
	TaskCompletionSource<object?>? _result;

	public Popup()
	{
		HorizontalOptions = LayoutOptions.Center;
		VerticalOptions = LayoutOptions.Center;
	}

	public event EventHandler? Opened;

	public event EventHandler? Closed;

	public bool CanBeDismissedByTappingOutsideOfPopup
	{
		get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
		set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
	}

	/// <summary>Closes the popup; the pending ShowPopupAsync returns <paramref name="result"/>.</summary>
	public async Task CloseAsync(object? result = null, CancellationToken token = default)
	{
		var page = _page;
		var pending = _result;
		_page = null;
		_result = null;
		if (page is not null)
			await page.HideAsync();
		pending?.TrySetResult(result);
		Closed?.Invoke(this, EventArgs.Empty);
	}

	internal async Task<object?> ShowAsync(CancellationToken token)
	{
		if (_result is not null)
			throw new InvalidOperationException("The popup is already shown.");
		_result = new TaskCompletionSource<object?>();
		var result = _result.Task;
		_page = await PopupPage.ShowAsync(this, () =>
		{
			if (CanBeDismissedByTappingOutsideOfPopup)
				_ = CloseAsync();
		});
		if (_page is null)
			throw new InvalidOperationException("No window shows a page to put the popup on.");
		using var registration = token.Register(() => _ = CloseAsync());
		Opened?.Invoke(this, EventArgs.Empty);
		return await result;
	}
}

public static class PopupExtensions
{
	/// <summary>
	/// This stub does not use the page argument: the popup goes on whichever window the host shows.
	/// The toolkit instead shows it over the given page.
	/// </summary>
	public static Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default) => popup.ShowAsync(token);
}
