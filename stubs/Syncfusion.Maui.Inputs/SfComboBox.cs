// Stand-in for Syncfusion.Maui.Inputs.SfComboBox (paid key only): a MAUI Picker over ItemsSource, with the placeholder as its title and an optional button that clears the selection.
using System.Collections;
using System.Collections.Specialized;

namespace Syncfusion.Maui.Inputs;

public class SfComboBox : ContentView
{
	public static readonly BindableProperty ItemsSourceProperty =
		BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfComboBox), null,
			propertyChanged: (b, o, n) => ((SfComboBox)b).OnItemsSourceChanged(o, n));

	public static readonly BindableProperty SelectedItemProperty =
		BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay,
			propertyChanged: (b, _, n) => ((SfComboBox)b).OnSelectedItemChanged(n));

	public static readonly BindableProperty DisplayMemberPathProperty =
		BindableProperty.Create(nameof(DisplayMemberPath), typeof(string), typeof(SfComboBox), null,
			propertyChanged: (b, _, n) => ((SfComboBox)b)._picker.ItemDisplayBinding = string.IsNullOrEmpty((string?)n) ? null : new Binding((string)n));

	public static readonly BindableProperty PlaceholderProperty =
		BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(SfComboBox), null,
			propertyChanged: (b, _, n) => ((SfComboBox)b)._picker.Title = (string?)n);

	public static readonly BindableProperty IsClearButtonVisibleProperty =
		BindableProperty.Create(nameof(IsClearButtonVisible), typeof(bool), typeof(SfComboBox), false,
			propertyChanged: (b, _, _) => ((SfComboBox)b).UpdateClearButton());

	readonly Picker _picker = new();
	readonly Button _clear = new() { Text = "✕", IsVisible = false };

	public SfComboBox()
	{
		// Only a picked item flows out: the picker drops its selection when its items change, the combo box keeps it.
		_picker.SelectedIndexChanged += (_, _) =>
		{
			if (_picker.SelectedIndex >= 0)
				SelectedItem = _picker.SelectedItem;
		};
		_clear.Clicked += (_, _) => SelectedItem = null;
		var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
		grid.Add(_picker);
		grid.Add(_clear, 1);
		Content = grid;
	}

	public IEnumerable? ItemsSource
	{
		get => (IEnumerable?)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}

	public object? SelectedItem
	{
		get => GetValue(SelectedItemProperty);
		set => SetValue(SelectedItemProperty, value);
	}

	/// <summary>Path of the item property shown for each item; empty shows the item's text.</summary>
	public string? DisplayMemberPath
	{
		get => (string?)GetValue(DisplayMemberPathProperty);
		set => SetValue(DisplayMemberPathProperty, value);
	}

	public string? Placeholder
	{
		get => (string?)GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	public bool IsClearButtonVisible
	{
		get => (bool)GetValue(IsClearButtonVisibleProperty);
		set => SetValue(IsClearButtonVisibleProperty, value);
	}

	void OnItemsSourceChanged(object? oldItems, object? newItems)
	{
		if (oldItems is INotifyCollectionChanged oldCollection)
			oldCollection.CollectionChanged -= OnItemsChanged;
		_picker.ItemsSource = newItems as IList ?? (newItems as IEnumerable)?.Cast<object>().ToList();
		if (newItems is INotifyCollectionChanged newCollection)
			newCollection.CollectionChanged += OnItemsChanged;
		OnSelectedItemChanged(SelectedItem);
	}

	// After the picker has taken the change, the selected item is shown again if the list holds it.
	void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnSelectedItemChanged(SelectedItem);

	void OnSelectedItemChanged(object? item)
	{
		if (item is null)
			_picker.SelectedIndex = -1;
		else
			_picker.SelectedItem = item;
		UpdateClearButton();
	}

	void UpdateClearButton() => _clear.IsVisible = IsClearButtonVisible && SelectedItem is not null;
}
