// Stand-in for Syncfusion.Maui.Buttons.SfRadioButton (paid key only): a MAUI RadioButton whose Text is its content and whose border takes the checked or unchecked colour.
namespace Syncfusion.Maui.Buttons;

/// <summary>
/// Text becomes the button's Content, and each colour or checked change sets BorderColor to
/// CheckedColor or UncheckedColor, keeping the current border when that colour is null.
/// </summary>
public class SfRadioButton : RadioButton
{
	public static readonly BindableProperty TextProperty =
		BindableProperty.Create(nameof(Text), typeof(string), typeof(SfRadioButton), null, propertyChanged: (b, _, n) => ((SfRadioButton)b).Content = n);

	public static readonly BindableProperty CheckedColorProperty =
		BindableProperty.Create(nameof(CheckedColor), typeof(Color), typeof(SfRadioButton), null, propertyChanged: (b, _, _) => ((SfRadioButton)b).UpdateColor());

	public static readonly BindableProperty UncheckedColorProperty =
		BindableProperty.Create(nameof(UncheckedColor), typeof(Color), typeof(SfRadioButton), null, propertyChanged: (b, _, _) => ((SfRadioButton)b).UpdateColor());

	public SfRadioButton() => CheckedChanged += (_, _) => UpdateColor();

	public string? Text
	{
		get => (string?)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public Color? CheckedColor
	{
		get => (Color?)GetValue(CheckedColorProperty);
		set => SetValue(CheckedColorProperty, value);
	}

	public Color? UncheckedColor
	{
		get => (Color?)GetValue(UncheckedColorProperty);
		set => SetValue(UncheckedColorProperty, value);
	}

	void UpdateColor() => BorderColor = (IsChecked ? CheckedColor : UncheckedColor) ?? BorderColor;
}
