// Host stand-in (the phone's part): the console that shows the app's current screen as text and takes one command a line.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace JALRONO.Host;

/// <summary>
/// Shows the current page (its title, then each label, field, picker, box, button and list item, numbered) and runs
/// commands on it. After each command it waits until the app is idle, then shows the page again, or the dialog that
/// the next line answers. No platform draws the views, so list items are made here from their item templates.
/// </summary>
public sealed class ConsoleDriver(HostPlatform host)
{
	public const string Help = """
		commands (N is a number from the last screen, or a word of its line there: tap Entrar):
		  (empty line)      show the screen again
		  type N text       type text into an entry, editor, search bar or date/time picker (replaces the text)
		  tap N             tap a button, label, image, list item or anything with a tap gesture; pull a RefreshView
		  tick N            tick or untick a check box or switch, choose a radio button
		  pick N option     choose an option of a picker, by its number or its text
		  drag N M          drag element N (e.g. a list item) and drop it on element M
		  back              the phone's back button
		  menu              list the Shell's flyout menu;  menu N  opens item N
		  help              this text
		  quit              stop
		a dialog (alert, action sheet, prompt, file request) takes the next line as its answer.

		""";

	static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
	static readonly MethodInfo sendDragStarting = typeof(DragGestureRecognizer).GetMethod("SendDragStarting", BindingFlags.Instance | BindingFlags.NonPublic)!;
	static readonly MethodInfo sendDrop = typeof(DropGestureRecognizer).GetMethod("SendDrop", BindingFlags.Instance | BindingFlags.NonPublic)!;

	readonly ConditionalWeakTable<ItemsView, Dictionary<object, (DataTemplate? Template, View View)>> realised = new();
	readonly List<Element> shown = new();
	readonly List<string> lines = new();
	readonly Dictionary<Element, object> items = new();
	readonly StringBuilder screen = new();
	int indent;

	/// <summary>True once "quit" was given.</summary>
	public bool Quit { get; private set; }

	/// <summary>Runs one command line (or answers the pending dialog), lets the app finish its work, and returns what the console shows.</summary>
	public string Execute(string line)
	{
		string said;
		int before = host.Dispatcher.AsyncVoids;
		if (host.Question is not null)
			said = host.Invoke(() => host.Answer(line)) ? "" : "(not an answer)\n";
		else
		{
			var (text, showPage) = host.Invoke(() =>
			{
				try { return Command(line.Trim()); }
				catch (Exception ex) { return ($"[crash] {ex}\n", true); }
			});
			if (!showPage)
				return host.TakeLog() + text;
			said = text;
		}
		if (!host.WaitIdle(before))
			said += $"(the app is still busy after {host.WaitLimit.TotalSeconds:0} s)\n";
		return host.TakeLog() + said + Show();
	}

	/// <summary>The current screen: the pending dialog, or the page with its numbered elements.</summary>
	public string Show() => host.Invoke(() =>
	{
		if (host.Question is { } question)
			return question.Text + "\n";
		screen.Clear();
		shown.Clear();
		lines.Clear();
		items.Clear();
		indent = 0;
		if (CurrentPage() is not { } page)
			return "== (no page)\n";
		var title = string.IsNullOrEmpty(page.Title) && page.Parent is ShellContent content ? content.Title : page.Title;
		screen.Append($"== {title} ({page.GetType().Name})\n");
		foreach (var item in page.ToolbarItems)
			Add(item, $"ToolbarItem: {item.Text}");
		try { Walk(page); }
		catch (Exception ex) { screen.Append($"[crash] while showing the page: {ex}\n"); }
		return screen.ToString();
	});

	/// <summary>Reads commands from <paramref name="input"/> until "quit" or its end, writing each answer to <paramref name="output"/>.</summary>
	public void Run(TextReader input, TextWriter output)
	{
		output.Write(host.TakeLog() + Show());
		output.Flush();
		while (!Quit && input.ReadLine() is { } line)
		{
			output.Write(Execute(line));
			output.Flush();
		}
	}

	(string Text, bool ShowPage) Command(string line)
	{
		var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
		string command = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
		Element? target = parts.Length > 1 ? Find(parts[1]) : null;
		string rest = parts.Length > 2 ? parts[2] : "";
		if (parts.Length > 1 && command is "type" or "tap" or "tick" or "pick" && target is null)
			return ($"(no element {parts[1]} on the last screen)\n", false);
		switch (command)
		{
			case "":
				return ("", true);
			case "help":
				return (Help, false);
			case "quit":
			case "exit":
				Quit = true;
				return ("bye\n", false);
			case "back":
				return (Back(), true);
			case "menu" when parts.Length == 1:
				return (Menu(null), false);
			case "menu":
				return (Menu(parts[1]), true);
			case "type" when target is not null:
				return (Type(target, rest), true);
			case "tap" when target is not null:
				return (Tap(target), true);
			case "tick" when target is not null:
				return (Tick(target), true);
			case "pick" when target is Picker picker:
				return (Pick(picker, rest), true);
			case "pick":
				return ("(that element is no picker)\n", false);
			case "drag" when target is not null && Find(rest) is { } onto:
				return (Drag(target, onto), true);
			default:
				return ($"(unknown command: {line}; try help)\n", false);
		}
	}

	/// <summary>Element N of the last screen, or else the first whose text there is <paramref name="key"/>, or else contains it.</summary>
	Element? Find(string key)
	{
		if (int.TryParse(key, out var n))
			return n >= 1 && n <= shown.Count ? shown[n - 1] : null;
		int i = lines.FindIndex(l => string.Equals(l[(l.IndexOf(": ") + 2)..].Trim(), key, StringComparison.OrdinalIgnoreCase));
		if (i < 0)
			i = lines.FindIndex(l => l.Contains(key, StringComparison.OrdinalIgnoreCase));
		return i >= 0 ? shown[i] : null;
	}

	Page? CurrentPage()
	{
		var window = host.Window;
		var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
		while (true)
		{
			switch (page)
			{
				case Shell shell:
					page = shell.CurrentPage;
					break;
				case NavigationPage navigation:
					page = navigation.CurrentPage;
					break;
				case FlyoutPage flyout:
					page = flyout.Detail;
					break;
				case TabbedPage tabs:
					page = tabs.CurrentPage;
					break;
				default:
					return page;
			}
		}
	}

	void Add(Element element, string text)
	{
		shown.Add(element);
		lines.Add(text);
		var state = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
		screen.Append($"{shown.Count,3}. {new string(' ', indent * 3)}{text}{state}\n");
	}

	void Walk(Element element)
	{
		if (element is VisualElement { IsVisible: false })
			return;
		switch (element)
		{
			case Label label:
				Add(label, "Label: " + (label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text));
				return;
			case Entry entry:
				Add(entry, $"Entry{Hint(entry.Placeholder)}{(entry.IsPassword ? " (password)" : "")}: {entry.Text}");
				return;
			case Editor editor:
				Add(editor, $"Editor{Hint(editor.Placeholder)}: {editor.Text}");
				return;
			case SearchBar search:
				Add(search, $"SearchBar{Hint(search.Placeholder)}: {search.Text}");
				return;
			case Picker picker:
				Add(picker, $"Picker{Hint(picker.Title)}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}  (options: {string.Join(" | ", picker.Items)})");
				return;
			case DatePicker date:
				Add(date, $"DatePicker: {date.Date:yyyy-MM-dd}");
				return;
			case TimePicker time:
				Add(time, $"TimePicker: {time.Time:hh\\:mm}");
				return;
			case CheckBox check:
				Add(check, $"CheckBox: [{(check.IsChecked ? "x" : " ")}]");
				return;
			case Switch toggle:
				Add(toggle, $"Switch: {(toggle.IsToggled ? "on" : "off")}");
				return;
			case RadioButton radio:
				Add(radio, $"RadioButton: ({(radio.IsChecked ? "x" : " ")}) {(radio.Content is Label l ? l.Text : radio.Content)}");
				return;
			case Button button:
				Add(button, $"Button: {button.Text}");
				return;
			case ImageButton image:
				Add(image, $"ImageButton: {image.Source}");
				return;
			case Image image when image.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
				Add(image, $"Image: {image.Source}");
				return;
			case Microsoft.Maui.Controls.Maps.Map map:
				// No tiles are drawn: the map shows as its type, visible region and pins.
				Add(map, $"Map: {map.MapType}, region {(map.VisibleRegion is { } region ? FormattableString.Invariant($"{region.Center.Latitude},{region.Center.Longitude} radius {region.Radius.Kilometers} km") : "(none)")}, {map.Pins.Count} pin(s)");
				foreach (var pin in map.Pins)
					screen.Append(FormattableString.Invariant($"     {new string(' ', indent * 3)}   pin: {pin.Label} | {pin.Address} | {pin.Location.Latitude},{pin.Location.Longitude}\n"));
				return;
			case ItemsView list:
				WalkItems(list);
				return;
			case ListView list:
				WalkListView(list);
				return;
			case RefreshView refresh:
				Add(refresh, "RefreshView: pull to refresh" + (refresh.IsRefreshing ? " (refreshing)" : ""));
				break;
		}
		foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList())
			Walk(child);
	}

	static string Hint(string? hint) => string.IsNullOrEmpty(hint) ? "" : $" [{hint}]";

	/// <summary>A CollectionView or CarouselView: each item made from its template (kept while the item stays), numbered, with its views under it.</summary>
	void WalkItems(ItemsView list)
	{
		if (list is StructuredItemsView { Header: { } header })
			WalkSupplement(list, header);
		var source = list.ItemsSource?.Cast<object>().ToList() ?? [];
		var views = realised.GetOrCreateValue(list);
		var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
		int number = 0;
		foreach (var entry in source)
		{
			if (list is GroupableItemsView { IsGrouped: true } grouped && entry is IEnumerable group)
			{
				WalkItem(list, views, seen, entry, grouped.GroupHeaderTemplate, $"Group: {entry}");
				foreach (var item in group)
					WalkItem(list, views, seen, item, list.ItemTemplate, $"Item {++number}:");
			}
			else
				WalkItem(list, views, seen, entry, list.ItemTemplate, $"Item {++number} of {source.Count}:");
		}
		foreach (var gone in views.Keys.Where(k => !seen.Contains(k)).ToList())
		{
			list.RemoveLogicalChild(views[gone].View);
			views.Remove(gone);
		}
		if (source.Count == 0 && list.EmptyView is { } empty)
			WalkSupplement(list, empty);
		if (list is StructuredItemsView { Footer: { } footer })
			WalkSupplement(list, footer);
	}

	void WalkSupplement(ItemsView list, object supplement)
	{
		if (supplement is View view)
		{
			// As the platform's list does, a header, footer or empty view joins the list and takes its binding context.
			if (view.Parent is null)
				list.AddLogicalChild(view);
			Walk(view);
		}
		else
			screen.Append($"     {new string(' ', indent * 3)}{supplement}\n");
	}

	void WalkItem(ItemsView list, Dictionary<object, (DataTemplate? Template, View View)> views, HashSet<object> seen, object item, DataTemplate? template, string text)
	{
		if (template is DataTemplateSelector selector)
			template = selector.SelectTemplate(item, list);
		if (!views.TryGetValue(item, out var made) || made.Template != template)
		{
			if (made.View is not null)
				list.RemoveLogicalChild(made.View);
			var content = template?.CreateContent();
			var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
			view.BindingContext = item;
			list.AddLogicalChild(view);
			views[item!] = made = (template, view);
		}
		seen.Add(item!);
		items[made.View] = item!;
		var selected = list is SelectableItemsView s && (Equals(s.SelectedItem, item) || s.SelectedItems?.Contains(item) == true) ? " (selected)" : "";
		Add(made.View, text + selected);
		indent++;
		Walk(made.View);
		indent--;
	}

	void WalkListView(ListView list)
	{
		var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
		for (int i = 0; i < cells.Count; i++)
		{
			var cell = cells[i];
			items[cell] = i;
			var selected = list.SelectedItem is not null && Equals(list.SelectedItem, cell.BindingContext) ? " (selected)" : "";
			Add(cell, $"Item {i + 1} of {cells.Count}:{(cell is TextCell t ? $" {t.Text} {t.Detail}".TrimEnd() : "")}{selected}");
			if (cell is ViewCell { View: { } view })
			{
				indent++;
				Walk(view);
				indent--;
			}
		}
	}

	string Type(Element target, string text)
	{
		// A disabled field takes no input, as on the phone.
		if (target is VisualElement { IsEnabled: false })
			return "(disabled)\n";
		switch (target)
		{
			case InputView input:
				// As a keyboard types: the old text goes, then one character at a time (a page may refuse pastes).
				input.Text = "";
				foreach (var c in text.Take(input.MaxLength < 0 ? int.MaxValue : input.MaxLength)) // the platform stops at MaxLength
					input.Text += c;
				// The cursor stays after the typed text, as the platform reports it.
				input.CursorPosition = input.Text.Length;
				return "";
			case DatePicker date when DateTime.TryParse(text, out var day):
				date.Date = day;
				return "";
			case TimePicker time when TimeSpan.TryParse(text, out var at):
				time.Time = at;
				return "";
			default:
				return "(that element takes no text)\n";
		}
	}

	/// <summary>A tap goes to the element, or else to the nearest of its parents that takes taps, as on a touch screen.</summary>
	string Tap(Element target)
	{
		for (var element = target; element is not null and not Page; element = element.Parent)
		{
			if (element is VisualElement { IsEnabled: false })
				return "(disabled)\n";
			switch (element)
			{
				case Button button:
					((IButtonController)button).SendClicked();
					return "";
				case ImageButton image:
					((IButtonController)image).SendClicked();
					return "";
				case RadioButton or CheckBox or Switch:
					return Tick(element);
				case RefreshView refresh:
					refresh.IsRefreshing = true;
					return "";
				case ToolbarItem toolbarItem:
					if (!toolbarItem.IsEnabled)
						return "(disabled)\n";
					((IMenuItemController)toolbarItem).Activate();
					return "";
				case Cell cell when element.Parent is ListView list && items.TryGetValue(cell, out var index):
					list.NotifyRowTapped((int)index, cell);
					return "";
			}
			if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is { Count: > 0 } taps)
			{
				foreach (var tap in taps)
					sendTapped.Invoke(tap, [view, null]);
				return "";
			}
			if (items.TryGetValue(element, out var item) && element.Parent is ItemsView owner)
				return Select(owner, item);
		}
		return "(nothing there takes a tap)\n";
	}

	static string Select(ItemsView owner, object item)
	{
		switch (owner)
		{
			case SelectableItemsView { SelectionMode: SelectionMode.Single } single:
				single.SelectedItem = item;
				return "";
			case SelectableItemsView { SelectionMode: SelectionMode.Multiple } multiple:
				if (!multiple.SelectedItems.Remove(item))
					multiple.SelectedItems.Add(item);
				return "";
			default:
				return "(the list's items cannot be selected)\n";
		}
	}

	/// <summary>A drag and drop: the drag gesture of <paramref name="from"/> (or of its nearest parent that has one) starts, then the drop gesture of <paramref name="onto"/> (or of its parent) gets the drag over it and the drop.</summary>
	static string Drag(Element from, Element onto)
	{
		static (View? View, T? Gesture) Find<T>(Element? element) where T : class, IGestureRecognizer
		{
			for (; element is not null and not Page; element = element.Parent)
				if (element is View view && view.GestureRecognizers.OfType<T>().FirstOrDefault() is { } gesture)
					return (view, gesture);
			return (null, null);
		}
		var (source, drag) = Find<DragGestureRecognizer>(from);
		var (_, drop) = Find<DropGestureRecognizer>(onto);
		if (drag is null || drop is null)
			return "(nothing there can be dragged, or dropped on)\n";
		var started = (DragStartingEventArgs)sendDragStarting.Invoke(drag, [source, null, null])!;
		if (started.Cancel)
			return "";
		drop.SendDragOver(new DragEventArgs(started.Data));
		_ = (Task)sendDrop.Invoke(drop, [new DropEventArgs(started.Data.View)])!;
		return "";
	}

	static string Tick(Element target)
	{
		switch (target)
		{
			case CheckBox check:
				check.IsChecked = !check.IsChecked;
				return "";
			case Switch toggle:
				toggle.IsToggled = !toggle.IsToggled;
				return "";
			case RadioButton radio:
				radio.IsChecked = true;
				return "";
			default:
				return "(that element cannot be ticked)\n";
		}
	}

	static string Pick(Picker picker, string option)
	{
		int index = int.TryParse(option, out var n) && n >= 1 && n <= picker.Items.Count ? n - 1
			: picker.Items.ToList().FindIndex(i => string.Equals(i, option, StringComparison.OrdinalIgnoreCase));
		if (index < 0)
			return $"(no option {option})\n";
		picker.SelectedIndex = index;
		return "";
	}

	/// <summary>The back button: the top page (or its Shell or NavigationPage) handles it; a modal page that does not is closed.</summary>
	string Back()
	{
		var window = host.Window;
		if (((IWindow)window).BackButtonClicked())
			return "";
		if (window.Navigation.ModalStack.Count > 0)
		{
			window.Navigation.PopModalAsync();
			return "";
		}
		return "(back not handled: on a phone the app would close)\n";
	}

	/// <summary>The Shell's flyout: its items and menu items, then the buttons of its header and footer; opens one if <paramref name="key"/>.</summary>
	string Menu(string? key)
	{
		if (host.Window.Page is not Shell shell)
			return "(no Shell menu on this screen)\n";
		var entries = ((IShellController)shell).GenerateFlyoutGrouping().SelectMany(g => g).Cast<Element>().ToList();
		var text = new StringBuilder("== menu\n");
		for (int i = 0; i < entries.Count; i++)
			text.Append($"{i + 1,3}. {(entries[i] is BaseShellItem item ? item.Title + Marks(item) : ((MenuItem)entries[i]).Text)}\n");
		foreach (var view in new[] { shell.FlyoutHeader, shell.FlyoutFooter }.OfType<View>())
			foreach (var button in Descendants(view).Where(e => e is Button or ImageButton || e is View { GestureRecognizers.Count: > 0 }))
			{
				entries.Add(button);
				text.Append($"{entries.Count,3}. {(button is Button b ? b.Text : button is Label l ? l.Text : button.GetType().Name)}\n");
			}
		if (key is null) // the header's texts (name, cut-off date) show as on an open flyout
			return text.ToString() + (shell.FlyoutHeader is View header ? $"  header: {string.Join(" | ", Descendants(header).OfType<Label>()
				.Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text))}\n" : "");
		var names = text.ToString().Split('\n').Skip(1).ToList();
		int index = int.TryParse(key, out var n) ? n - 1 : names.FindIndex(l => l.Contains(key, StringComparison.OrdinalIgnoreCase));
		if (index < 0 || index >= entries.Count)
			return $"(no menu item {key})\n";
		var chosen = entries[index];
		if (chosen is BaseShellItem or MenuItem)
			((IShellController)shell).OnFlyoutItemSelected(chosen);
		else
			return Tap(chosen);
		shell.FlyoutIsPresented = false;
		return "";
	}

	/// <summary>What an item's own flyout template shows besides its title (a mark such as "Nuevo"), as the flyout draws it.</summary>
	static string Marks(BaseShellItem item)
	{
		if (Shell.GetItemTemplate(item)?.CreateContent() is not View view)
			return "";
		view.BindingContext = item;
		return string.Concat(Descendants(view).OfType<Label>().Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text) && l.Text != item.Title).Select(l => "  [" + l.Text + "]"));
	}

	static IEnumerable<Element> Descendants(Element element) =>
		((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));
}
