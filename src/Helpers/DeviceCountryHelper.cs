/*
 * Picks a two-letter country code for the device. GetCountryCode uses the current culture's region
 * unless the culture name ends in "-US". In that case it searches the local time zone id for known
 * place names and prefers any match, falling back to the culture's region. For example, "es-CO"
 * returns "CO" directly, while "en-US" with a time zone id containing "Lima" returns "PE".
 */
using System;
using System.Globalization;

namespace JALRONO.Helpers;

public static class DeviceCountryHelper
{
    public static string GetCountryCode()
    {
        string cultureCountryCode = GetCultureCountryCode();

        if (!IsSuspiciousCultureForLatam())
            return cultureCountryCode;

        string timeZoneCountryCode = GetCountryCodeByTimeZone();

        if (!string.IsNullOrWhiteSpace(timeZoneCountryCode))
            return timeZoneCountryCode;

        return cultureCountryCode;
    }

    /// <summary>
    /// RegionInfo throws for names it cannot map to a region, such as a neutral culture like "en";
    /// any exception here yields "CO".
    /// </summary>
    private static string GetCultureCountryCode()
    {
        try
        {
            return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
        }
        catch
        {
            return "CO";
        }
    }

    /// <summary>
    /// Underscores become hyphens so "en_US" is treated like "en-US". An empty name or any
    /// exception counts as not suspicious, which keeps the culture result.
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
    /// Returns null when nothing matches, so the caller keeps the culture code. Checks run in order
    /// and the first match wins, so "Bahia_Banderas" maps to "MX" before the Brazilian list, whose
    /// "Bahia" would also match it.
    /// </summary>
    private static string? GetCountryCodeByTimeZone()
    {
        try
        {
            var timeZoneId = TimeZoneInfo.Local.Id;

            if (string.IsNullOrWhiteSpace(timeZoneId))
                return null;

            // América Central
            if (Contains(timeZoneId, "Guatemala")) return "GT";
            if (Contains(timeZoneId, "Costa_Rica")) return "CR";
            if (Contains(timeZoneId, "Panama")) return "PA";
            if (Contains(timeZoneId, "Managua")) return "NI";
            if (Contains(timeZoneId, "Tegucigalpa")) return "HN";

            // América del Sur
            if (Contains(timeZoneId, "Caracas")) return "VE";
            if (Contains(timeZoneId, "La_Paz")) return "BO";
            if (Contains(timeZoneId, "Asuncion")) return "PY";
            if (Contains(timeZoneId, "Lima")) return "PE";
            if (Contains(timeZoneId, "Bogota")) return "CO";
            if (Contains(timeZoneId, "Santiago")) return "CL";
            if (Contains(timeZoneId, "Buenos_Aires") || Contains(timeZoneId, "Argentina")) return "AR";
            if (Contains(timeZoneId, "Montevideo")) return "UY";

            // América del Norte
            if (Contains(timeZoneId, "Mexico_City") || Contains(timeZoneId, "Bahia_Banderas")) return "MX";

            // Brasil / Sao Paulo y otras zonas brasileñas
            if (Contains(timeZoneId, "Sao_Paulo") ||
                Contains(timeZoneId, "Manaus") ||
                Contains(timeZoneId, "Rio_Branco") ||
                Contains(timeZoneId, "Recife") ||
                Contains(timeZoneId, "Fortaleza") ||
                Contains(timeZoneId, "Belem") ||
                Contains(timeZoneId, "Maceio") ||
                Contains(timeZoneId, "Bahia") ||
                Contains(timeZoneId, "Campo_Grande") ||
                Contains(timeZoneId, "Cuiaba") ||
                Contains(timeZoneId, "Porto_Velho") ||
                Contains(timeZoneId, "Boa_Vista"))
            {
                return "BR";
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive ordinal substring test, so the id is compared character by character
    /// without culture rules.
    /// </summary>
    private static bool Contains(string value, string needle)
    {
        return value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
