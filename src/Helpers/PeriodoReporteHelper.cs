/*
 * Maps a report period name to a date range ending today at midnight: Semana starts on this week's
 * Monday and Mes on the first of the month. Hoy, Personalizado and any other text give today to
 * today.
 */
namespace JALRONO.Helpers
{
    public static class PeriodoReporteHelper
    {
        public const string Hoy = "Hoy";
        public const string Semana = "Semana";
        public const string Mes = "Mes";
        public const string Personalizado = "Personalizado";

        public static (DateTime desde, DateTime hasta) RangoPara(string periodo)
        {
            switch (periodo)
            {
                case Semana:
                    // .NET: Lunes = 1 ... Domingo = 0, por eso usamos (DayOfWeek + 6) % 7 → lunes = 0
                    int diasDesdeLunes = ((int)DateTime.Today.DayOfWeek + 6) % 7;
                    return (DateTime.Today.AddDays(-diasDesdeLunes), DateTime.Today);

                case Mes:
                    return (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);

                case Hoy:
                default:
                    return (DateTime.Today, DateTime.Today);
            }
        }
    }
}
