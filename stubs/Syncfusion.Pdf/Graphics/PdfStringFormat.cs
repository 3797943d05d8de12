// Stand-in for Syncfusion.Pdf.Graphics.PdfStringFormat (not served here): horizontal and vertical placement of text in a rectangle.
namespace Syncfusion.Pdf.Graphics;

public class PdfStringFormat
{
    public PdfStringFormat()
    {
    }

    public PdfStringFormat(PdfTextAlignment alignment) => Alignment = alignment;

    public PdfTextAlignment Alignment { get; set; } = PdfTextAlignment.Left;

    public PdfVerticalAlignment LineAlignment { get; set; } = PdfVerticalAlignment.Top;
}

public enum PdfTextAlignment
{
    Left,
    Center,
    Right,
    Justify,
}

public enum PdfVerticalAlignment
{
    Top,
    Middle,
    Bottom,
}
