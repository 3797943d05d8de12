// Stand-in for Syncfusion.Maui.Popup.SfPopup (paid key only): while IsOpen, the popup with its ContentTemplate's content is shown as a modal page on the current window.
namespace Syncfusion.Maui.Popup;

public class SfPopup : ContentView
{
	public static readonly BindableProperty IsOpenProperty =
		BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopup), false, BindingMode.TwoWay,
			propertyChanged: (b, _, n) => { if ((bool)n) ((SfPopup)b).Open(); else ((SfPopup)b).Close(); });

	public static readonly BindableProperty StaysOpenProperty =
		BindableProperty.Create(nameof(StaysOpen), typeof(bool), typeof(SfPopup), false);

	public static readonly BindableProperty ShowHeaderProperty =
		BindableProperty.Create(nameof(ShowHeader), typeof(bool), typeof(SfPopup), true);

	public static readonly BindableProperty ShowFooterProperty =
		BindableProperty.Create(nameof(ShowFooter), typeof(bool), typeof(SfPopup), false);

	public static readonly BindableProperty ShowCloseButtonProperty =
		BindableProperty.Create(nameof(ShowCloseButton), typeof(bool), typeof(SfPopup), false);

	public static readonly BindableProperty ContentTemplateProperty =
		BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(SfPopup), null);

	PopupPage? _page;
	Shell? _shell;
	bool _opening;

	public SfPopup()
	{
		HorizontalOptions = LayoutOptions.Center;
		VerticalOptions = LayoutOptions.Center;
	}

	public bool IsOpen
	{
		get => (bool)GetValue(IsOpenProperty);
		set => SetValue(IsOpenProperty, value);
	}

	/// <summary>When false, a tap outside the popup closes it.</summary>
	public bool StaysOpen
	{
		get => (bool)GetValue(StaysOpenProperty);
		set => SetValue(StaysOpenProperty, value);
	}

	// Header, footer and close button: the app turns them all off, and the stand-in draws none of them.
	public bool ShowHeader
	{
		get => (bool)GetValue(ShowHeaderProperty);
		set => SetValue(ShowHeaderProperty, value);
	}

	public bool ShowFooter
	{
		get => (bool)GetValue(ShowFooterProperty);
		set => SetValue(ShowFooterProperty, value);
	}

	public bool ShowCloseButton
	{
		get => (bool)GetValue(ShowCloseButtonProperty);
		set => SetValue(ShowCloseButtonProperty, value);
	}

	public DataTemplate? ContentTemplate
	{
		get => (DataTemplate?)GetValue(ContentTemplateProperty);
		set => SetValue(ContentTemplateProperty, value);
	}

	/// <summary>Opens the popup. The modal page covers the whole window either way; the popup keeps its requested size.</summary>
	public void Show(bool isFullScreen = false)
	{
		if (IsOpen)
			Open();
		else
			IsOpen = true;
	}

	// Deferred to the dispatcher: XAML sets IsOpen before ContentTemplate, and callers set properties after the constructor.
	void Open()
	{
		if (_page is not null || _opening)
			return;
		_opening = true;
		var dispatcher = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread() ?? Application.Current?.Dispatcher;
		if (dispatcher is null)
			Push();
		else
			dispatcher.Dispatch(Push);
	}

	async void Push()
	{
		_opening = false;
		if (!IsOpen || _page is not null)
			return;
		Content ??= ContentTemplate?.CreateContent() as View;
		_page = await PopupPage.ShowAsync(this, () => { if (!StaysOpen) IsOpen = false; });
		if (_page is not null && Shell.Current is { } shell)
			(_shell = shell).Navigating += OnShellNavigating;
		if (_page is not null && !IsOpen)
			Close();
	}

	async void Close() => await HideAsync();

	async Task HideAsync()
	{
		var page = _page;
		_page = null;
		if (_shell is not null)
			_shell.Navigating -= OnShellNavigating;
		_shell = null;
		if (page is not null)
			await page.HideAsync();
	}

	// On a phone the popup is drawn over the window, outside the navigation, so Shell's ".." goes back on the pages beneath it.
	// Here it is the top modal page: such a ".." is taken off it and run beneath, then the popup shows on top again.
	async void OnShellNavigating(object? sender, ShellNavigatingEventArgs e)
	{
		if (e.Source != ShellNavigationSource.Pop || !e.CanCancel || sender is not Shell shell || _page is null || shell.Navigation.ModalStack.LastOrDefault() != _page)
			return;
		e.Cancel();
		await HideAsync();
		await shell.GoToAsync("..");
		if (IsOpen)
			Push();
	}
}
