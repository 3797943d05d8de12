/*
 * Checks helper rules directly, without the app: password hashing, payment dates that skip
 * Sundays, amounts spelled out in Spanish, and the date ranges used for report periods.
 */
using JALRONO.Helpers;
using JALRONO.Resources.Shared;

namespace JALRONO.Tests;

/// <summary>Rules in the helpers that the login, payment plans, pagaré and reports rest on.</summary>
public class HelperRulesTests
{
    [Fact]
    public void Password_hash_is_lowercase_sha256_hex_of_the_text()
    {
        // The expected value is lowercase hex, so the comparison is sensitive to casing.
        Assert.Equal("8d969eef6ecad3c29a3a629280e686cf0c3f5d5a86aff3ca12020c923adc6c92", new Utilidades().GetSha256("123456"));
    }

    [Fact]
    public void Payment_days_never_fall_on_a_sunday()
    {
        // This date is a Saturday. One day later is Sunday the 13th, so the payment moves to
        // Monday the 14th. From Friday the 11th, one day later is Saturday the 12th, which is
        // kept.
        var saturday = new DateTime(2026, 12, 12);
        Assert.Equal(new DateTime(2026, 12, 14), Utilidades.ObtenerDiasDePagoSinDomingo(1, saturday));
        Assert.Equal(new DateTime(2026, 12, 12), Utilidades.ObtenerDiasDePagoSinDomingo(1, saturday.AddDays(-1)));
        var days = Enumerable.Range(1, 14).Select(n => Utilidades.ObtenerDiasDePagoSinDomingo(n, new DateTime(2026, 12, 7)));
        Assert.DoesNotContain(days, d => d.DayOfWeek == DayOfWeek.Sunday);
        // Counting 14 payment days from Monday the 7th skips Sundays the 13th and 20th and ends on
        // Wednesday the 23rd.
        Assert.Equal(new DateTime(2026, 12, 23), Utilidades.ObtenerDiasDePagoSinDomingo(14, new DateTime(2026, 12, 7)));
    }

    [Theory]
    [InlineData(0, "cero")]
    [InlineData(100, "cien")]
    [InlineData(101, "ciento uno")]
    [InlineData(1000, "mil")]
    [InlineData(21, "veintiuno")]
    [InlineData(45, "cuarenta y cinco")]
    [InlineData(1_500_000, "un millón quinientos mil")]
    [InlineData(2_500_000.99, "dos millones quinientos mil")]
    public void Amounts_are_spelled_in_spanish(double valor, string letras)
    {
        // The 2_500_000.99 case expects no cents in the words, so the fraction is dropped.
        Assert.Equal(letras, NumeroALetrasHelper.Convertir((decimal)valor));
    }

    [Fact]
    public void Report_periods_start_monday_and_first_of_month_and_end_today()
    {
        var (desdeSemana, hastaSemana) = PeriodoReporteHelper.RangoPara(PeriodoReporteHelper.Semana);
        Assert.Equal(DayOfWeek.Monday, desdeSemana.DayOfWeek);
        // The week starts on the most recent Monday, at most six days back.
        Assert.InRange((DateTime.Today - desdeSemana).TotalDays, 0, 6);
        Assert.Equal(DateTime.Today, hastaSemana);
        Assert.Equal((new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), PeriodoReporteHelper.RangoPara(PeriodoReporteHelper.Mes));
        // A custom period starts and ends today.
        Assert.Equal((DateTime.Today, DateTime.Today), PeriodoReporteHelper.RangoPara(PeriodoReporteHelper.Personalizado));
    }
}
