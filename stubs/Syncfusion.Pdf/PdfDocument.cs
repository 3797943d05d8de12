// Stand-in for Syncfusion.Pdf.PdfDocument (not served here): an A4 document drawn and saved through PdfSharpCore.
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

public class PdfDocument : IDisposable
{
    internal readonly PdfSharpCore.Pdf.PdfDocument Document = new();

    public PdfDocument()
    {
        Pages = new PdfPageCollection(this);
        SystemFontResolver.Install();
    }

    public PdfPageSettings PageSettings { get; } = new();

    public PdfPageCollection Pages { get; }

    /// <summary>Writes the PDF to the stream and leaves the stream open. Drawing ends here.</summary>
    public void Save(Stream stream)
    {
        foreach (var page in Pages.Items)
            page.Graphics.Close();
        Document.Save(stream, false);
    }

    public void Dispose()
    {
        foreach (var page in Pages.Items)
            page.Graphics.Close();
        Document.Dispose();
    }
}

public class PdfPageSettings
{
    public PdfMargins Margins { get; } = new();
}

public class PdfMargins
{
    public float Left { get; set; } = 40;
    public float Top { get; set; } = 40;
    public float Right { get; set; } = 40;
    public float Bottom { get; set; } = 40;

    /// <summary>Sets the four margins at once; reads the left one.</summary>
    public float All
    {
        get => Left;
        set => Left = Top = Right = Bottom = value;
    }
}

public class PdfPageCollection
{
    private readonly PdfDocument document;
    internal readonly List<PdfPage> Items = new();

    internal PdfPageCollection(PdfDocument document) => this.document = document;

    /// <summary>Appends an A4 page that keeps the margins set at this moment.</summary>
    public PdfPage Add()
    {
        var page = new PdfPage(document, document.PageSettings.Margins);
        Items.Add(page);
        return page;
    }

    internal PdfPage? After(PdfPage page)
    {
        int index = Items.IndexOf(page);
        return index >= 0 && index + 1 < Items.Count ? Items[index + 1] : null;
    }
}
