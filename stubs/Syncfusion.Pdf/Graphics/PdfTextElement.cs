// Stand-in for Syncfusion.Pdf.Graphics.PdfTextElement and its layout types (not served here): wrapped, aligned text that continues on the next page.
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

public class PdfTextElement
{
    public PdfTextElement(string text, PdfFont font, PdfBrush brush)
    {
        Text = text;
        Font = font;
        Brush = brush;
    }

    public string Text { get; }
    public PdfFont Font { get; }
    public PdfBrush Brush { get; }
    public PdfStringFormat? StringFormat { get; set; }

    /// <summary>
    /// Wraps the text at the rectangle's width and draws it line by line from its top. A line that does not
    /// fit above the rectangle's bottom goes, with Paginate, to the top of the next page (added when there is
    /// none); with OnePage the rest is left out. The result gives the last page drawn on and the text's
    /// bounds on that page.
    /// </summary>
    public PdfTextLayoutResult Draw(PdfPage page, RectangleF layoutRectangle, PdfLayoutFormat format)
    {
        var alignment = StringFormat?.Alignment ?? PdfTextAlignment.Left;
        bool paginate = (format?.Layout ?? PdfLayoutType.Paginate) == PdfLayoutType.Paginate;
        double lineHeight = Font.XFont.GetHeight();

        var lines = page.Graphics.BreakLines(Text, Font, layoutRectangle.Width);
        double top = layoutRectangle.Y;
        double bottom = layoutRectangle.Height > 0 ? layoutRectangle.Bottom : page.GetClientSize().Height;
        double y = top;
        foreach (var line in lines)
        {
            // A line that is taller than a whole page is drawn anyway at the top of its page.
            if (y + lineHeight > bottom + 0.01 && y > 0)
            {
                if (!paginate)
                    break;
                page = page.Document.Pages.After(page) ?? page.Document.Pages.Add();
                top = y = 0;
                bottom = page.GetClientSize().Height;
            }
            page.Graphics.DrawLines(new() { line }, Font, Brush, layoutRectangle.X, y, layoutRectangle.Width, alignment);
            y += lineHeight;
        }

        return new PdfTextLayoutResult(page, new RectangleF(layoutRectangle.X, (float)top, layoutRectangle.Width, (float)(y - top)));
    }
}

public class PdfTextLayoutResult
{
    internal PdfTextLayoutResult(PdfPage page, RectangleF bounds)
    {
        Page = page;
        Bounds = bounds;
    }

    public PdfPage Page { get; }

    public RectangleF Bounds { get; }
}

public class PdfLayoutFormat
{
    public PdfLayoutType Layout { get; set; } = PdfLayoutType.Paginate;
}

public enum PdfLayoutType
{
    Paginate,
    OnePage,
}
