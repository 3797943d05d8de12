/*
 * Picks a currency symbol for the device by the same rule as the country lookup. The current
 * culture's region symbol is used unless the culture name ends in "-US". In that case the local
 * time zone id is searched for known place names, and a matching symbol wins. With no match, the
 * culture's symbol is returned.
 */
using System;
using System.Globalization;

namespace JALRONO.Helpers;

public static class DeviceCurrencyHelper
{
    public static string GetCurrencySymbol()
    {
        string cultureSymbol = GetCultureCurrencySymbol();

        if (!IsSuspiciousCultureForLatam())
            return cultureSymbol;

        string latamSymbol = GetLatamSymbolByTimeZone();

        if (!string.IsNullOrWhiteSpace(latamSymbol))
            return latamSymbol;

        return cultureSymbol;
    }

    /// <summary>
    /// Any exception while resolving the region, such as for a neutral culture, falls back to "$".
    /// </summary>
    private static string GetCultureCurrencySymbol()
    {
        try
        {
            return new RegionInfo(CultureInfo.CurrentCulture.Name).CurrencySymbol;
        }
        catch
        {
            return "$";
        }
    }

    /// <summary>
    /// After underscores become hyphens, only names ending in "-US" count as suspicious; empty
    /// names and exceptions give false.
    /// </summary>
    private static bool IsSuspiciousCultureForLatam()
    {
        try
        {
            var cultureName = CultureInfo.CurrentCulture?.Name;

            if (string.IsNullOrWhiteSpace(cultureName))
                return false;

            cultureName = cultureName.Replace('_', '-');

            return cultureName.EndsWith("-US", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only some zones have an entry, so a "-US" culture in a zone containing "Bogota" or
    /// "Mexico_City" gets null here and keeps the culture's symbol. "Bahia_Banderas" is excluded
    /// from the Brazilian "Bahia" match because no earlier check catches it.
    /// </summary>
    private static string? GetLatamSymbolByTimeZone()
    {
        try
        {
            var timeZoneId = TimeZoneInfo.Local.Id;

            if (string.IsNullOrWhiteSpace(timeZoneId))
                return null;

            // América Central
            if (Contains(timeZoneId, "Guatemala")) return "Q";
            if (Contains(timeZoneId, "Costa_Rica")) return "₡";
            if (Contains(timeZoneId, "Panama")) return "B/.";
            if (Contains(timeZoneId, "Managua")) return "C$";
            if (Contains(timeZoneId, "Tegucigalpa")) return "L";

            // América del Sur
            if (Contains(timeZoneId, "Caracas")) return "Bs.";
            if (Contains(timeZoneId, "La_Paz")) return "Bs";
            if (Contains(timeZoneId, "Asuncion")) return "₲";
            if (Contains(timeZoneId, "Lima")) return "S/";

            // Brasil / Sao Paulo y otras zonas brasileñas
            if (Contains(timeZoneId, "Sao_Paulo") ||
                Contains(timeZoneId, "Manaus") ||
                Contains(timeZoneId, "Rio_Branco") ||
                Contains(timeZoneId, "Recife") ||
                Contains(timeZoneId, "Fortaleza") ||
                Contains(timeZoneId, "Belem") ||
                Contains(timeZoneId, "Maceio") ||
                (Contains(timeZoneId, "Bahia") && !Contains(timeZoneId, "Bahia_Banderas")) ||
                Contains(timeZoneId, "Campo_Grande") ||
                Contains(timeZoneId, "Cuiaba") ||
                Contains(timeZoneId, "Porto_Velho") ||
                Contains(timeZoneId, "Boa_Vista"))
            {
                return "R$";
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive substring search, so "lima" and "Lima" both match.
    /// </summary>
    private static bool Contains(string value, string needle)
    {
        return value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
