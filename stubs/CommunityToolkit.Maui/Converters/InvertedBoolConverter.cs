// Stand-in for CommunityToolkit.Maui.Converters.InvertedBoolConverter (not served here): false becomes true; true, null or a non-bool become false, both ways.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

public class InvertedBoolConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b && !b;

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b && !b;
}
