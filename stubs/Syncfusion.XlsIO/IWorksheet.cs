// Stand-in for Syncfusion.XlsIO.IWorksheet (not served here): a ClosedXML sheet with A1-addressed ranges and pictures.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

public interface IWorksheet
{
    bool IsGridLinesVisible { get; set; }

    /// <summary>Ranges by A1 address: <c>Range["B1"]</c>, <c>Range["A3:B3"]</c>.</summary>
    WorksheetRanges Range { get; }

    /// <summary>The block from the first to the last cell with content.</summary>
    CellRange UsedRange { get; }

    PictureCollection Pictures { get; }
}

internal sealed class Worksheet : IWorksheet
{
    private readonly IXLWorksheet sheet;

    internal Worksheet(IXLWorksheet sheet)
    {
        this.sheet = sheet;
        Range = new WorksheetRanges(sheet);
        Pictures = new PictureCollection(sheet);
    }

    public bool IsGridLinesVisible
    {
        get => sheet.ShowGridLines;
        set => sheet.ShowGridLines = value;
    }

    public WorksheetRanges Range { get; }

    public CellRange UsedRange => new(sheet.RangeUsed() ?? sheet.Range("A1"));

    public PictureCollection Pictures { get; }
}

public class WorksheetRanges
{
    private readonly IXLWorksheet sheet;

    internal WorksheetRanges(IXLWorksheet sheet) => this.sheet = sheet;

    public CellRange this[string address] => new(sheet.Range(address));
}

public class PictureCollection
{
    private readonly IXLWorksheet sheet;

    internal PictureCollection(IXLWorksheet sheet) => this.sheet = sheet;

    /// <summary>Places the image (PNG, JPEG, …) with its top-left corner in the cell; row and column count from 1.</summary>
    public PictureShape AddPicture(int topRow, int leftColumn, Stream stream) =>
        new(sheet.AddPicture(stream).MoveTo(sheet.Cell(topRow, leftColumn)));
}

public class PictureShape
{
    private readonly ClosedXML.Excel.Drawings.IXLPicture picture;

    internal PictureShape(ClosedXML.Excel.Drawings.IXLPicture picture) => this.picture = picture;

    /// <summary>In pixels.</summary>
    public int Height
    {
        get => picture.Height;
        set => picture.Height = value;
    }

    /// <summary>In pixels.</summary>
    public int Width
    {
        get => picture.Width;
        set => picture.Width = value;
    }
}
