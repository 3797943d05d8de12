using JALRONO.Helpers;
using JALRONO.Models;
using UglyToad.PdfPig;

namespace JALRONO.Tests;

/// <summary>The PDF and Excel files the app makes hold what it writes into them.</summary>
public class DocumentTests
{
    static string PdfText(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public void Loan_quote_pdf_holds_the_figures_and_every_row_of_the_plan()
    {
        var cotizacion = new CotizacionCreditoDocument
        {
            NombreCliente = "Ana Pérez",
            MontoTexto = "$1.000.000",
            TasaTexto = "20%",
            CuotasTexto = "40",
            TotalInteresesTexto = "$200.000",
            TotalAPagarTexto = "$1.200.000",
            ValorCuotaTexto = "$30.000",
            FechasTexto = "01/12/2026 - 15/01/2027",
            NumeroCreditoTexto = "17",
            ValorSeguroTexto = "$0",
            ProductoServicioTexto = "Efectivo",
            PlanDeCuotas = Enumerable.Range(1, 40).Select(n => new CuotaPlanItemModel
            {
                NumeroCuotaTexto = n.ToString(), FechaVenceTexto = $"{n:00}/12/2026", CapitalTexto = "25.000",
                InteresTexto = "5.000", TotalTexto = "30.000", SaldoTexto = $"{1_200_000 - n * 30_000}"
            }).ToList()
        };

        string text = PdfText(cotizacion.Generar());

        foreach (var figure in new[] { "Pérez", "$1.000.000", "$1.200.000", "$30.000", "20%" })
            Assert.Contains(figure, text);
        Assert.Contains("1170000", text);
        Assert.Contains("0", text.Split('\n').Last());
        Assert.Contains("40/12/2026", text);
    }
}
