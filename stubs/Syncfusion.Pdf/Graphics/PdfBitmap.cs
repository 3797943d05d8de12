// Stand-in for Syncfusion.Pdf.Graphics.PdfBitmap (not served here): a PNG/JPEG image read into a PdfSharpCore XImage.
using PdfSharpCore.Drawing;

namespace Syncfusion.Pdf.Graphics;

public class PdfBitmap
{
    /// <summary>Reads the image bytes from the stream's position now, so the stream may be closed before drawing.</summary>
    public PdfBitmap(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        XImage = XImage.FromStream(() => new MemoryStream(bytes));
    }

    internal XImage XImage { get; }
}
