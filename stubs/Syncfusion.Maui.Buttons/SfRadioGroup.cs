// Stand-in for Syncfusion.Maui.Buttons.SfRadioGroup (paid key only): a StackLayout that keeps its radio buttons in one group and raises CheckedChanged with the newly checked button.
namespace Syncfusion.Maui.Buttons;

/// <summary>
/// A fresh group name makes the child radio buttons exclusive; the group remembers the checked
/// SfRadioButton child and raises CheckedChanged, with the previous and new button, only when a
/// child becomes checked.
/// </summary>
public class SfRadioGroup : StackLayout
{
	SfRadioButton? _checked;

	public SfRadioGroup() => RadioButtonGroup.SetGroupName(this, "SfRadioGroup" + Guid.NewGuid().ToString("N"));

	public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

	protected override void OnChildAdded(Element child)
	{
		base.OnChildAdded(child);
		if (child is not SfRadioButton button)
			return;
		if (button.IsChecked)
			_checked = button;
		button.CheckedChanged += OnButtonCheckedChanged;
	}

	protected override void OnChildRemoved(Element child, int oldLogicalIndex)
	{
		base.OnChildRemoved(child, oldLogicalIndex);
		if (child is SfRadioButton button)
			button.CheckedChanged -= OnButtonCheckedChanged;
	}

	void OnButtonCheckedChanged(object? sender, Microsoft.Maui.Controls.CheckedChangedEventArgs e)
	{
		if (!e.Value || sender is not SfRadioButton button)
			return;
		var previous = _checked;
		_checked = button;
		CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(previous, button));
	}
}

public class CheckedChangedEventArgs(SfRadioButton? previousItem, SfRadioButton currentItem) : EventArgs
{
	public SfRadioButton? PreviousItem { get; } = previousItem;

	public SfRadioButton CurrentItem { get; } = currentItem;
}
