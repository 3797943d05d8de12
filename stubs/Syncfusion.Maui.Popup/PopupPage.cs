// Stand-in piece shared by the popup stand-ins (Syncfusion.Maui.Popup.SfPopup, CommunityToolkit.Maui.Views.Popup; linked into both): a modal page on the current window that shows the popup view over a backdrop.
using System.Reflection;

namespace Syncfusion.Maui.Popup;

internal sealed class PopupPage : ContentPage
{
	static readonly FieldInfo hasAppeared = typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic)!;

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

	/// <summary>Pops the page when it is the top modal page, and frees the popup view for a later show.</summary>
	public async Task HideAsync()
	{
		if (_navigation?.ModalStack.LastOrDefault() == this)
			await _navigation.PopModalAsync(false);
		((Grid)Content).Remove(_popup);
	}
}
