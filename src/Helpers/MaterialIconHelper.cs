/*
 * Builds a gray, size-50 icon image from a glyph rendered with the MaterialSymbols font family.
 */
namespace JALRONO.Helpers
{
    public static class MaterialIconHelper
    {
        public static FontImageSource Create(string glyph)
        {
            return new FontImageSource
            {
                Glyph = glyph,
                FontFamily = "MaterialSymbols",
                Size = 50,
                Color = Colors.Gray
            };
        }
    }
}
