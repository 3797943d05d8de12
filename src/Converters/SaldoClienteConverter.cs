/*
 * Colors a balance parsed from the value's text with the current culture: zero or less gives gray,
 * positive gives red.
 */
using System;
using Microsoft.Maui.Graphics;

namespace JALRONO.Converters;

public class SaldoClienteConverter : IValueConverter
{
	public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// A null value or text that is not a number throws here rather than picking a color.
		if (decimal.Parse(value.ToString()) <= 0M)
		{
			return Color.FromRgb(174, 174, 174);
		}

		return Color.FromRgb(237, 28, 36);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		return null;
	}
}
