// Stand-in for Syncfusion.XlsIO.IRange (not served here): a ClosedXML range; values, formulas and styles apply to every cell in it.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

public class CellRange
{
    private readonly IXLRange range;

    internal CellRange(IXLRange range)
    {
        this.range = range;
        CellStyle = new CellStyle(range.Style);
    }

    /// <summary>The value as text (a null sets the cells blank); reads the first cell as shown.</summary>
    public string Text
    {
        get => range.FirstCell().GetFormattedString();
        set => range.Value = value is null ? Blank.Value : value;
    }

    /// <summary>A numeric value; reads 0 when the first cell holds no number.</summary>
    public double Number
    {
        get => range.FirstCell().Value.IsNumber ? range.FirstCell().Value.GetNumber() : 0;
        set => range.Value = value;
    }

    /// <summary>An A1 formula such as <c>=SUM(D8:D12)</c>.</summary>
    public string Formula
    {
        get => range.FirstCell().HasFormula ? "=" + range.FirstCell().FormulaA1 : "";
        set => range.FormulaA1 = value;
    }

    /// <summary>The width of the range's columns, in characters.</summary>
    public double ColumnWidth
    {
        get => range.Worksheet.Column(FirstColumn).Width;
        set => range.Worksheet.Columns(FirstColumn, LastColumn).Width = value;
    }

    /// <summary>The height of the range's rows, in points.</summary>
    public double RowHeight
    {
        get => range.Worksheet.Row(FirstRow).Height;
        set => range.Worksheet.Rows(FirstRow, LastRow).Height = value;
    }

    public CellStyle CellStyle { get; }

    public void Merge() => range.Merge();

    /// <summary>Fits the width of the range's columns to their contents.</summary>
    public void AutofitColumns() => range.Worksheet.Columns(FirstColumn, LastColumn).AdjustToContents();

    private int FirstColumn => range.RangeAddress.FirstAddress.ColumnNumber;
    private int LastColumn => range.RangeAddress.LastAddress.ColumnNumber;
    private int FirstRow => range.RangeAddress.FirstAddress.RowNumber;
    private int LastRow => range.RangeAddress.LastAddress.RowNumber;
}
