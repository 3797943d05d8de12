// Stand-in for Syncfusion.Pdf.Graphics colours, brushes and pens (not served here): PdfSharpCore XColor, XSolidBrush and XPen.
using PdfSharpCore.Drawing;

namespace Syncfusion.Pdf.Graphics;

/// <summary>
/// Wraps PdfSharpCore colours, brushes and pens; PdfBrushes has only Black, unlike Syncfusion's.
/// </summary>
public readonly struct PdfColor
{
    public PdfColor(byte red, byte green, byte blue) => XColor = XColor.FromArgb(red, green, blue);

    internal XColor XColor { get; }
}

public abstract class PdfBrush
{
    internal abstract XBrush XBrush { get; }
}

public class PdfSolidBrush : PdfBrush
{
    private readonly XSolidBrush brush;

    public PdfSolidBrush(PdfColor color) => brush = new XSolidBrush(color.XColor);

    internal override XBrush XBrush => brush;
}

public static class PdfBrushes
{
    public static PdfBrush Black { get; } = new PdfSolidBrush(new PdfColor(0, 0, 0));
}

public class PdfPen
{
    public PdfPen(PdfColor color, float width) => XPen = new XPen(color.XColor, width);

    internal XPen XPen { get; }
}
