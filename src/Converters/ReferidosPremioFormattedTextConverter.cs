/*
 * Builds a FormattedString that bolds the first percentage in a text, colored with the Color
 * passed as parameter in light theme and an app resource color in dark theme.
 */
using System.Text.RegularExpressions;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace JALRONO.Converters;

public class ReferidosPremioFormattedTextConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
	{
		string texto = value as string ?? string.Empty;

		FormattedString salida = new();
		// Digits, an optional dot or comma decimal part, then "%"; e.g. "gana 12,5% ahora" matches
		// "12,5%" at index 5.
		Match match = Regex.Match(texto, @"\d+(?:[.,]\d+)?%");

		// With no match or no Color parameter, the whole text goes out as one plain span.
		if (!match.Success || parameter is not Color accent)
		{
			salida.Spans.Add(new Span { Text = texto });
			return salida;
		}

		salida.Spans.Add(new Span { Text = texto[..match.Index] });

		Span porcentaje = new() { Text = match.Value, FontAttributes = FontAttributes.Bold };
		porcentaje.SetAppThemeColor(
			Span.TextColorProperty,
			accent,
			(Color)Application.Current!.Resources["VerdePorcentajeReferidosDarkRX"]);
		salida.Spans.Add(porcentaje);

		salida.Spans.Add(new Span { Text = texto[(match.Index + match.Length)..] });
		return salida;
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		=> throw new NotSupportedException();
}
