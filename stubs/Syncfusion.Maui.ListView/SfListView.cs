// Stand-in for Syncfusion.Maui.ListView.SfListView (paid key only): a MAUI CollectionView that raises ItemTapped when an item is picked and scrolls to a row through ItemsLayout.
namespace Syncfusion.Maui.ListView;

public class SfListView : CollectionView
{
	public SfListView()
	{
		ItemsLayout = new ListViewLayout(this);
		SelectionChanged += (_, e) =>
		{
			if (e.CurrentSelection.FirstOrDefault() is { } item)
				ItemTapped?.Invoke(this, new ItemTappedEventArgs(item));
		};
	}

	/// <summary>Raised when an item becomes selected (a tap on the already selected item raises nothing).</summary>
	public event EventHandler<ItemTappedEventArgs>? ItemTapped;

	public new ListViewLayout ItemsLayout { get; }
}

public class ListViewLayout
{
	readonly SfListView _listView;

	internal ListViewLayout(SfListView listView) => _listView = listView;

	public void ScrollToRowIndex(int rowIndex, ScrollToPosition scrollToPosition, bool animated = false) =>
		_listView.ScrollTo(rowIndex, position: scrollToPosition, animate: animated);
}

public class ItemTappedEventArgs(object dataItem) : EventArgs
{
	public object DataItem { get; } = dataItem;
}
