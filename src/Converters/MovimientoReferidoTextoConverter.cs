/*
 * Turns a movement kind into localized text: "redencion" and "abono" map to their AppResources
 * strings, other strings pass through unchanged, and null or non-strings become empty.
 */
using System;
using JALRONO.Resources.Languages;

namespace JALRONO.Converters;

public class MovimientoReferidoTextoConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> value as string switch
		{
			"redencion" => AppResources.ReferidosTipoRetiro,
			"abono" => AppResources.ReferidosTipoGanancia,
			_ => value as string ?? string.Empty
		};

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> null;
}
