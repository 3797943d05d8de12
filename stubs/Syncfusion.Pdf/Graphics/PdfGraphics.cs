// Stand-in for Syncfusion.Pdf.Graphics.PdfGraphics (not served here): draws text, lines, fills and images with PdfSharpCore's XGraphics.
using PdfSharpCore.Drawing;
using Syncfusion.Drawing;
using PointF = Microsoft.Maui.Graphics.PointF;

namespace Syncfusion.Pdf.Graphics;

public class PdfGraphics
{
    private XGraphics? graphics;

    internal PdfGraphics(PdfSharpCore.Pdf.PdfPage page, float originX, float originY)
    {
        graphics = XGraphics.FromPdfPage(page);
        graphics.TranslateTransform(originX, originY);
    }

    private XGraphics XGraphics => graphics ?? throw new InvalidOperationException("The document was saved or closed; the page can no longer be drawn on.");

    /// <summary>Draws the text with its top-left corner at the point; a line break starts a new line.</summary>
    public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point)
    {
        var lines = BreakLines(s, font, 0);
        DrawLines(lines, font, brush, point.X, point.Y, 0, PdfTextAlignment.Left);
    }

    /// <summary>
    /// Draws the text inside the rectangle: wrapped at its width, placed by the format's horizontal and
    /// vertical alignment, and cut to the lines that fit its height (always at least one).
    /// </summary>
    public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
    {
        var lines = BreakLines(s, font, layoutRectangle.Width);
        double lineHeight = font.XFont.GetHeight();
        if (layoutRectangle.Height > 0)
        {
            int fit = Math.Max(1, (int)Math.Floor(layoutRectangle.Height / lineHeight + 0.001));
            if (lines.Count > fit)
                lines = lines.GetRange(0, fit);
        }

        double blockHeight = lines.Count * lineHeight;
        double top = (format?.LineAlignment ?? PdfVerticalAlignment.Top) switch
        {
            PdfVerticalAlignment.Middle => layoutRectangle.Y + (layoutRectangle.Height - blockHeight) / 2,
            PdfVerticalAlignment.Bottom => layoutRectangle.Bottom - blockHeight,
            _ => layoutRectangle.Y,
        };
        DrawLines(lines, font, brush, layoutRectangle.X, top, layoutRectangle.Width, format?.Alignment ?? PdfTextAlignment.Left);
    }

    public void DrawImage(PdfBitmap image, float x, float y, float width, float height) =>
        XGraphics.DrawImage(image.XImage, x, y, width, height);

    public void DrawLine(PdfPen pen, float x1, float y1, float x2, float y2) =>
        XGraphics.DrawLine(pen.XPen, x1, y1, x2, y2);

    /// <summary>Fills the rectangle with the brush.</summary>
    public void DrawRectangle(PdfBrush brush, float x, float y, float width, float height) =>
        XGraphics.DrawRectangle(brush.XBrush, x, y, width, height);

    internal void Close()
    {
        graphics?.Dispose();
        graphics = null;
    }

    internal double Measure(string text, PdfFont font) =>
        text.Length == 0 ? 0 : XGraphics.MeasureString(text, font.XFont).Width;

    /// <summary>
    /// Splits the text at line breaks and, when width is positive, wraps each paragraph at spaces so
    /// every line fits the width (a word longer than the width is cut). Last marks a paragraph's end.
    /// </summary>
    internal List<(string Text, bool Last)> BreakLines(string text, PdfFont font, double width)
    {
        var lines = new List<(string, bool)>();
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (width <= 0)
            {
                lines.Add((paragraph, true));
                continue;
            }

            string current = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (Measure(candidate, font) <= width + 0.01)
                {
                    current = candidate;
                    continue;
                }

                if (current.Length > 0)
                    lines.Add((current, false));

                string rest = word;
                while (rest.Length > 1 && Measure(rest, font) > width + 0.01)
                {
                    int take = rest.Length - 1;
                    while (take > 1 && Measure(rest[..take], font) > width + 0.01)
                        take--;
                    lines.Add((rest[..take], false));
                    rest = rest[take..];
                }
                current = rest;
            }
            lines.Add((current, true));
        }
        return lines;
    }

    /// <summary>Draws lines one font height apart from top; justified lines, except a paragraph's last, fill the width.</summary>
    internal void DrawLines(List<(string Text, bool Last)> lines, PdfFont font, PdfBrush brush,
        double x, double top, double width, PdfTextAlignment alignment)
    {
        double lineHeight = font.XFont.GetHeight();
        double y = top;
        foreach (var (text, last) in lines)
        {
            DrawLine(text, last, font, brush, x, y, width, alignment);
            y += lineHeight;
        }
    }

    private void DrawLine(string text, bool last, PdfFont font, PdfBrush brush,
        double x, double y, double width, PdfTextAlignment alignment)
    {
        if (text.Length == 0)
            return;

        if (width > 0 && alignment == PdfTextAlignment.Justify && !last)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
            {
                var widths = words.Select(w => Measure(w, font)).ToArray();
                double gap = (width - widths.Sum()) / (words.Length - 1);
                double wordX = x;
                for (int i = 0; i < words.Length; i++)
                {
                    XGraphics.DrawString(words[i], font.XFont, brush.XBrush, wordX, y, XStringFormats.TopLeft);
                    wordX += widths[i] + gap;
                }
                return;
            }
        }

        double textWidth = Measure(text, font);
        double left = width <= 0 ? x : alignment switch
        {
            PdfTextAlignment.Center => x + (width - textWidth) / 2,
            PdfTextAlignment.Right => x + width - textWidth,
            _ => x,
        };
        XGraphics.DrawString(text, font.XFont, brush.XBrush, left, y, XStringFormats.TopLeft);
    }
}
