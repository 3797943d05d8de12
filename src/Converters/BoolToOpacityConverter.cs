/*
 * Maps a bool to opacity for bindings: true gives 1.0 and false 0.3, while any non-bool value
 * stays fully opaque at 1.0.
 */
using System;

namespace JALRONO.Converters;

public class BoolToOpacityConverter : IValueConverter
{
	public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		if (value is bool active)
			return active ? 1.0 : 0.3;

		return 1.0;
	}

	/// <summary>
	/// One-way only: converting back always yields null.
	/// </summary>
	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		return null;
	}
}
