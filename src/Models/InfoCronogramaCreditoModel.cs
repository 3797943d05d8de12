namespace JALRONO.Models;

/// <summary>
/// Holidays inside an existing loan's schedule, the scheduled dates and the loan's stored flag.
/// </summary>
public class InfoCronogramaCreditoModel
{
    public List<FestivoDelCreditoModel> Festivos { get; set; } = [];
    public List<DateTime> FechasProgramadas { get; set; } = [];
    public bool OmitirFestivos { get; set; }
}
