namespace JALRONO.Models;

/// <summary>
/// Overdue-portfolio amounts by age bucket, and one chart bar (CarteraGrupo, ImporteBrutoGrupo).
/// </summary>
public class RptCarteraVencidaGrupoModel
{
    public decimal Descargar31_60 { get; set; }
    public decimal Descargar61_90 { get; set; }
    public decimal Descargar91_120 { get; set; }
    public decimal Descargar121_180 { get; set; }
    public decimal Descargar181_365 { get; set; }
    public decimal CarteraMayorAnio { get; set; }
    public string? CarteraGrupo { get; set; }
    public decimal ImporteBrutoGrupo { get; set; }
}
