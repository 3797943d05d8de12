// Stand-in for Syncfusion.Drawing.RectangleF (not served here): a rectangle in points, as the PDF callers pass it.
namespace Syncfusion.Drawing;

public struct RectangleF
{
    public RectangleF(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float Bottom => Y + Height;
}
