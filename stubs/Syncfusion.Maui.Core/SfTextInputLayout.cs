// Stand-in for Syncfusion.Maui.Core.SfTextInputLayout (paid key only): a ContentView around one Entry that shows the hint as the entry's placeholder and can mask the entry with a show/hide toggle.
namespace Syncfusion.Maui.Core;

[ContentProperty(nameof(Content))]
public class SfTextInputLayout : ContentView
{
	public static readonly BindableProperty HintProperty =
		BindableProperty.Create(nameof(Hint), typeof(string), typeof(SfTextInputLayout), null, propertyChanged: (b, _, _) => ((SfTextInputLayout)b).ApplyToInput());

	public static readonly BindableProperty EnablePasswordVisibilityToggleProperty =
		BindableProperty.Create(nameof(EnablePasswordVisibilityToggle), typeof(bool), typeof(SfTextInputLayout), false, propertyChanged: (b, _, _) => ((SfTextInputLayout)b).ApplyPasswordToggle());

	public string? Hint
	{
		get => (string?)GetValue(HintProperty);
		set => SetValue(HintProperty, value);
	}

	/// <summary>Masks the entry and shows a button that reveals or hides its text.</summary>
	public bool EnablePasswordVisibilityToggle
	{
		get => (bool)GetValue(EnablePasswordVisibilityToggleProperty);
		set => SetValue(EnablePasswordVisibilityToggleProperty, value);
	}

	protected override void OnPropertyChanged(string? propertyName = null)
	{
		base.OnPropertyChanged(propertyName);
		if (propertyName == ContentProperty.PropertyName)
		{
			ApplyToInput();
			ApplyPasswordToggle();
		}
	}

	void ApplyToInput()
	{
		if (Content is InputView input)
			input.Placeholder = Hint;
	}

	void ApplyPasswordToggle()
	{
		if (!EnablePasswordVisibilityToggle)
		{
			ControlTemplate = null;
			return;
		}
		if (Content is Entry entry)
			entry.IsPassword = true;
		ControlTemplate = new ControlTemplate(() =>
		{
			var toggle = new Button { Text = "👁" };
			toggle.Clicked += (_, _) =>
			{
				if (Content is Entry e)
					e.IsPassword = !e.IsPassword;
			};
			var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
			grid.Add(new ContentPresenter());
			grid.Add(toggle, 1);
			return grid;
		});
	}
}
