namespace JALRONO.Models;

/// <summary>
/// One row of a loan quotation's instalment plan, already formatted for display and PDF.
/// </summary>
public class CuotaPlanItemModel
{
    public string? NumeroCuotaTexto { get; set; }
    public string? FechaVenceTexto { get; set; }
    public string? CapitalTexto { get; set; }
    public string? InteresTexto { get; set; }
    public string? TotalTexto { get; set; }
    public string? SaldoTexto { get; set; }
}
