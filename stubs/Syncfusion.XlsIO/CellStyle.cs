// Stand-in for Syncfusion.XlsIO cell styles (not served here): font, fill, alignment and per-cell borders through ClosedXML's IXLStyle.
using ClosedXML.Excel;
using Color = Syncfusion.Drawing.Color;

namespace Syncfusion.XlsIO;

/// <summary>
/// Maps XlsIO-style font, fill, alignment and top or bottom border settings onto ClosedXML's
/// IXLStyle, turning named colours into RGB through a three-entry table.
/// </summary>
public class CellStyle
{
    private readonly IXLStyle style;

    internal CellStyle(IXLStyle style)
    {
        this.style = style;
        Font = new CellFont(style.Font);
        Borders = new CellBorders(style.Border);
    }

    public CellFont Font { get; }

    public CellBorders Borders { get; }

    /// <summary>The fill colour.</summary>
    public Color Color
    {
        get => KnownColors.ToColor(style.Fill.BackgroundColor, Color.FromArgb(255, 255, 255));
        set => style.Fill.BackgroundColor = XLColor.FromArgb(value.R, value.G, value.B);
    }

    public ExcelHAlign HorizontalAlignment
    {
        // ClosedXML's Fill, Justify and other values read as HAlignGeneral, while XlsIO's
        // ExcelHAlign also has HAlignFill and HAlignJustify.
        get => style.Alignment.Horizontal switch
        {
            XLAlignmentHorizontalValues.Left => ExcelHAlign.HAlignLeft,
            XLAlignmentHorizontalValues.Center => ExcelHAlign.HAlignCenter,
            XLAlignmentHorizontalValues.Right => ExcelHAlign.HAlignRight,
            _ => ExcelHAlign.HAlignGeneral,
        };
        set => style.Alignment.Horizontal = value switch
        {
            ExcelHAlign.HAlignLeft => XLAlignmentHorizontalValues.Left,
            ExcelHAlign.HAlignCenter => XLAlignmentHorizontalValues.Center,
            ExcelHAlign.HAlignRight => XLAlignmentHorizontalValues.Right,
            _ => XLAlignmentHorizontalValues.General,
        };
    }

    public ExcelVAlign VerticalAlignment
    {
        // Justify and Distributed read as VAlignBottom, while XlsIO's ExcelVAlign also has
        // VAlignJustify and VAlignDistributed.
        get => style.Alignment.Vertical switch
        {
            XLAlignmentVerticalValues.Top => ExcelVAlign.VAlignTop,
            XLAlignmentVerticalValues.Center => ExcelVAlign.VAlignCenter,
            _ => ExcelVAlign.VAlignBottom,
        };
        set => style.Alignment.Vertical = value switch
        {
            ExcelVAlign.VAlignTop => XLAlignmentVerticalValues.Top,
            ExcelVAlign.VAlignCenter => XLAlignmentVerticalValues.Center,
            _ => XLAlignmentVerticalValues.Bottom,
        };
    }
}

public class CellFont
{
    private readonly IXLFont font;

    internal CellFont(IXLFont font) => this.font = font;

    public bool Bold
    {
        get => font.Bold;
        set => font.Bold = value;
    }

    /// <summary>In points.</summary>
    public double Size
    {
        get => font.FontSize;
        set => font.FontSize = value;
    }

    public Color RGBColor
    {
        get => KnownColors.ToColor(font.FontColor, Syncfusion.Drawing.Color.FromArgb(0, 0, 0));
        set => font.FontColor = XLColor.FromArgb(value.R, value.G, value.B);
    }

    public ExcelKnownColors Color
    {
        get => KnownColors.ToKnown(font.FontColor);
        set => font.FontColor = KnownColors.ToXLColor(value);
    }
}

public class CellBorders
{
    private readonly IXLBorder border;

    internal CellBorders(IXLBorder border) => this.border = border;

    /// <summary>One edge of every cell in the range.</summary>
    public CellBorder this[ExcelBordersIndex index] => new(border, index);
}

public class CellBorder
{
    private readonly IXLBorder border;
    private readonly ExcelBordersIndex index;

    internal CellBorder(IXLBorder border, ExcelBordersIndex index)
    {
        this.border = border;
        this.index = index;
    }

    public ExcelLineStyle LineStyle
    {
        // Any border style but thin reads as None, while XlsIO's ExcelLineStyle also has Medium,
        // Thick, Dashed and more.
        get => Style == XLBorderStyleValues.Thin ? ExcelLineStyle.Thin : ExcelLineStyle.None;
        set => Style = value == ExcelLineStyle.Thin ? XLBorderStyleValues.Thin : XLBorderStyleValues.None;
    }

    public ExcelKnownColors Color
    {
        get => KnownColors.ToKnown(index == ExcelBordersIndex.EdgeTop ? border.TopBorderColor : border.BottomBorderColor);
        set
        {
            if (index == ExcelBordersIndex.EdgeTop)
                border.TopBorderColor = KnownColors.ToXLColor(value);
            else
                border.BottomBorderColor = KnownColors.ToXLColor(value);
        }
    }

    private XLBorderStyleValues Style
    {
        get => index == ExcelBordersIndex.EdgeTop ? border.TopBorder : border.BottomBorder;
        set
        {
            if (index == ExcelBordersIndex.EdgeTop)
                border.TopBorder = value;
            else
                border.BottomBorder = value;
        }
    }
}

internal static class KnownColors
{
    private static readonly (ExcelKnownColors Known, byte R, byte G, byte B)[] Table =
    {
        (ExcelKnownColors.Black, 0x00, 0x00, 0x00),
        (ExcelKnownColors.White, 0xFF, 0xFF, 0xFF),
        (ExcelKnownColors.Grey_25_percent, 0xC0, 0xC0, 0xC0),
    };

    internal static XLColor ToXLColor(ExcelKnownColors known)
    {
        var entry = Table.First(e => e.Known == known);
        return XLColor.FromArgb(entry.R, entry.G, entry.B);
    }

    /// <summary>The known colour with the same RGB; black when none matches.</summary>
    internal static ExcelKnownColors ToKnown(XLColor color)
    {
        if (color.ColorType == XLColorType.Color)
        {
            var c = color.Color;
            foreach (var entry in Table)
                if (entry.R == c.R && entry.G == c.G && entry.B == c.B)
                    return entry.Known;
        }
        return ExcelKnownColors.Black;
    }

    internal static Color ToColor(XLColor color, Color otherwise) =>
        color.ColorType == XLColorType.Color ? Color.FromArgb(color.Color.R, color.Color.G, color.Color.B) : otherwise;
}
