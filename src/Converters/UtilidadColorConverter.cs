namespace JALRONO.Converters;

/// <summary>
/// Color del neto de Utilidad de un cliente: verde JALRONO si es ≥ 0 (ganancia),
/// rojo si es negativo (pérdida).
/// </summary>
public class UtilidadColorConverter : IValueConverter
{
	public object? Convert(object? value, Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		// Only a boxed decimal below zero turns red. Zero, null and other numeric types stay
		// green.
		if (value is decimal neto && neto < 0)
			return Color.FromArgb("#EF4444");

		return Color.FromArgb("#006837");
	}

	public object? ConvertBack(object? value, Type? targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> null;
}
