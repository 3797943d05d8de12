/*
 * Colors a movement by its kind: exactly "redencion" gets blue, and anything else, including null
 * or non-string values, gets green.
 */
using System;
using Microsoft.Maui.Graphics;

namespace JALRONO.Converters;

public class MovimientoReferidoColorConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> value as string == "redencion"
			? Color.FromArgb("#1565C0")
			: Color.FromArgb("#2E7D32");

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> null;
}
