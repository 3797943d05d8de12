// Stand-in for Syncfusion.Pdf.PdfPage (not served here): one PdfSharpCore A4 page whose drawing origin is the margin corner.
using Syncfusion.Pdf.Graphics;
using SizeF = Microsoft.Maui.Graphics.SizeF;

namespace Syncfusion.Pdf;

public class PdfPage
{
    private readonly float clientWidth;
    private readonly float clientHeight;

    internal PdfPage(PdfDocument document, PdfMargins margins)
    {
        Document = document;
        var page = document.Document.AddPage();
        page.Size = PdfSharpCore.PageSize.A4;
        clientWidth = (float)page.Width.Point - margins.Left - margins.Right;
        clientHeight = (float)page.Height.Point - margins.Top - margins.Bottom;
        Graphics = new PdfGraphics(page, margins.Left, margins.Top);
    }

    internal PdfDocument Document { get; }

    public PdfGraphics Graphics { get; }

    /// <summary>The page size less the margins, in points.</summary>
    public SizeF GetClientSize() => new SizeF(clientWidth, clientHeight);
}
