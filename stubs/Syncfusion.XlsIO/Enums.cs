// Stand-in for the Syncfusion.XlsIO enums (not served here) that the reports use.
namespace Syncfusion.XlsIO;

public enum ExcelHAlign
{
    HAlignGeneral,
    HAlignLeft,
    HAlignCenter,
    HAlignRight,
}

public enum ExcelVAlign
{
    VAlignTop,
    VAlignCenter,
    VAlignBottom,
}

public enum ExcelKnownColors
{
    Black,
    White,
    /// <summary>#C0C0C0.</summary>
    Grey_25_percent,
}

public enum ExcelBordersIndex
{
    EdgeTop,
    EdgeBottom,
}

public enum ExcelLineStyle
{
    None,
    Thin,
}
