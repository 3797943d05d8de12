/*
 * Shows a user string with its first four characters dropped, e.g. "abcdjuan" shows "juan";
 * strings shorter than four make Substring throw.
 */
using System;
using Microsoft.Maui.Graphics;

namespace JALRONO.Converters;

public class UsuarioSupervisorConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		return value.ToString().Substring(4);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		return null;
	}
}
