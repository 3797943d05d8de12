/*
 * Formats a double amount through ReferidosMonedaHelper.Formatear with its flag set to true; any
 * other type, even a boxed decimal or int, yields an empty string.
 */
using System;
using JALRONO.Helpers;

namespace JALRONO.Converters;

public class ReferidosMonedaConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> value is double monto
			? ReferidosMonedaHelper.Formatear(monto, true)
			: string.Empty;

	/// <summary>
	/// Converting back is refused with NotSupportedException.
	/// </summary>
	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> throw new NotSupportedException();
}
