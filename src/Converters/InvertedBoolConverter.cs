/*
 * Negates a bool in both directions; a null or non-bool input yields false, not true.
 */
namespace JALRONO.Converters;

public class InvertedBoolConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		return value is bool b && !b;
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		return value is bool b && !b;
	}
}
