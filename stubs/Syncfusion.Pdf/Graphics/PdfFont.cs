// Stand-in for Syncfusion.Pdf.Graphics.PdfFont / PdfStandardFont (not served here): Helvetica and Times as PdfSharpCore fonts from TrueType files on the machine.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Syncfusion.Pdf.Graphics;

public abstract class PdfFont
{
    internal abstract XFont XFont { get; }

    /// <summary>Line height of the font in points.</summary>
    public float Height => (float)XFont.GetHeight();
}

public class PdfStandardFont : PdfFont
{
    private readonly XFont font;

    public PdfStandardFont(PdfFontFamily fontFamily, float size, PdfFontStyle style = PdfFontStyle.Regular)
    {
        SystemFontResolver.Install();
        var xStyle = (style.HasFlag(PdfFontStyle.Bold) ? XFontStyle.Bold : XFontStyle.Regular)
            | (style.HasFlag(PdfFontStyle.Italic) ? XFontStyle.Italic : XFontStyle.Regular);
        string family = fontFamily == PdfFontFamily.TimesRoman ? SystemFontResolver.Serif : SystemFontResolver.Sans;
        // Unicode encoding embeds the glyphs used, so accents and '·' print as written.
        font = new XFont(family, size, xStyle, new XPdfFontOptions(PdfFontEncoding.Unicode));
    }

    internal override XFont XFont => font;
}

public enum PdfFontFamily
{
    Helvetica,
    TimesRoman,
}

[Flags]
public enum PdfFontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
}
