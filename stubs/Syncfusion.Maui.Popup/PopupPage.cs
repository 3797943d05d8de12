// Stand-in piece shared by the popup stand-ins (Syncfusion.Maui.Popup.SfPopup, CommunityToolkit.Maui.Views.Popup; linked into both): a modal page on the current window that shows the popup view over a backdrop.
using System.Reflection;

namespace Syncfusion.Maui.Popup;

internal sealed class PopupPage : ContentPage
{
	static readonly FieldInfo hasAppeared = typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic)!;
	static readonly PropertyInfo modalManager = typeof(Window).GetProperty("ModalNavigationManager", BindingFlags.Instance | BindingFlags.NonPublic)!;

	readonly View _popup;
	INavigation? _navigation;

	PopupPage(View popup, Action backdropTapped)
	{
		_popup = popup;
		var backdrop = new BoxView { Color = Color.FromRgba(0, 0, 0, 0.4) };
		var tap = new TapGestureRecognizer();
		tap.Tapped += (_, _) => backdropTapped();
		backdrop.GestureRecognizers.Add(tap);
		Content = new Grid { Children = { backdrop, popup } };
	}

	/// <summary>Pushes the popup as a modal page on the first window; null when no window shows a page.</summary>
	public static async Task<PopupPage?> ShowAsync(View popup, Action backdropTapped)
	{
		var navigation = Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
		if (navigation is null)
			return null;
		var page = new PopupPage(popup, backdropTapped) { _navigation = navigation };
		// On a phone the popup is drawn over the window: the pages beneath neither disappear nor appear again (their
		// OnAppearing would rerun their start-up). They are kept "appeared" across the modal push, so the pop does not re-send it.
		var beneath = new List<Page>();
		for (var p = navigation.ModalStack.LastOrDefault() ?? Application.Current?.Windows.FirstOrDefault()?.Page; p is not null; p = p is Shell shell ? shell.CurrentPage : (p as IPageContainer<Page>)?.CurrentPage)
			if ((bool)hasAppeared.GetValue(p)!)
				beneath.Add(p);
		beneath.ForEach(p => hasAppeared.SetValue(p, false));
		await navigation.PushModalAsync(page, false);
		beneath.ForEach(p => hasAppeared.SetValue(p, true));
		return page;
	}

	/// <summary>
	/// Takes the page off the modal stack wherever it stands, and frees the popup view for a later show. A page that the app
	/// pushed while the popup was up lands above it; the page beneath the popup is taken out of the window's modal lists
	/// (MAUI has no public call for it), so the pages above neither disappear nor appear again.
	/// </summary>
	public async Task HideAsync()
	{
		if (_navigation?.ModalStack.LastOrDefault() == this)
			await _navigation.PopModalAsync(false);
		else if (_navigation?.ModalStack.Contains(this) == true && Window is { } window)
		{
			var manager = modalManager.GetValue(window)!;
			object Field(string name) => manager.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(manager)!;
			var modalPages = Field("_modalPages");
			modalPages.GetType().GetMethod("RemoveAt")!.Invoke(modalPages, [_navigation.ModalStack.ToList().IndexOf(this)]);
			((List<Page>)Field("_platformModalPages")).Remove(this);
		}
		((Grid)Content).Remove(_popup);
	}
}
