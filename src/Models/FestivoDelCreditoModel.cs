namespace JALRONO.Models;

/// <summary>
/// A holiday that falls inside a loan's schedule or a requested range.
/// </summary>
public class FestivoDelCreditoModel
{
    public DateTime Fecha { get; set; }
}
