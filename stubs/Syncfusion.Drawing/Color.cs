// Stand-in for Syncfusion.Drawing.Color (not served here): an opaque RGB colour, as the Excel callers build it.
namespace Syncfusion.Drawing;

public readonly struct Color
{
    private Color(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    public byte R { get; }
    public byte G { get; }
    public byte B { get; }

    public static Color FromArgb(int red, int green, int blue) =>
        new Color(checked((byte)red), checked((byte)green), checked((byte)blue));
}
