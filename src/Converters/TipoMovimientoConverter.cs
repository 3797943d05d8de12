/*
 * Colors a movement type: "ENTRADA" in any letter case gives green, and every other value red.
 */
using System;
using Microsoft.Maui.Graphics;

namespace JALRONO.Converters;

public class TipoMovimientoConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// Uppercasing uses the current culture, and a null value throws before the comparison.
		if (value.ToString().ToUpper() == "ENTRADA")
		{
			return Color.FromRgb(34, 139, 34);
		}

		return Color.FromRgb(237, 28, 36);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		return null;
	}
}
