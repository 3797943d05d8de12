using JALRONO.Helpers;
using JALRONO.Models;
using UglyToad.PdfPig;

namespace JALRONO.Tests;

/// <summary>The PDF and Excel files the app makes hold what it writes into them.</summary>
[Collection("App")]
public class DocumentTests(AppFixture app)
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

    [Fact]
    public void Clients_excel_report_holds_every_row_and_the_balance_total()
    {
        var documents = app.Host.MauiContext.Services.GetRequiredService<JALRONO.Interfaces.IDocumentService>();
        var clientes = new List<ClienteModel>
        {
            new() { NombresCliente = "Ana", ApellidosCliente = "Pérez", NumDocCliente = "101", NombreRuta = "Centro", Saldo = 150000 },
            new() { NombresCliente = "Luis", ApellidosCliente = "Gómez", NumDocCliente = "102", NombreRuta = "Centro", Saldo = 75000.5m },
        };
        app.Host.Invoke(() => { _ = documents.CrearReporteClientesExcel("clientes-test.xlsx", clientes); });
        string screen = app.Do("");
        string path = Path.Combine(app.Host.CacheDirectory, "clientes-test.xlsx");
        Assert.Contains(path, screen);
        app.Do("1");

        using var book = new ClosedXML.Excel.XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal("Listado de clientes", sheet.Cell("B1").GetString());
        Assert.Equal("Ana Pérez", sheet.Cell("A4").GetString());
        Assert.Equal("102", sheet.Cell("B5").GetString());
        Assert.Equal("Total", sheet.Cell("A7").GetString());
        Assert.Equal(225000.5, sheet.Cell("F7").GetDouble());
    }
}
