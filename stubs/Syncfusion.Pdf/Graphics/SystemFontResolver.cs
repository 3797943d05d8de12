// Part of the Syncfusion.Pdf stand-in (not served here): gives PdfSharpCore TrueType files from the machine for Helvetica and Times.
using PdfSharpCore.Fonts;

namespace Syncfusion.Pdf.Graphics;

/// <summary>
/// Maps the standard families to installed fonts: Helvetica to Liberation Sans, DejaVu Sans, FreeSans or
/// Arial, Times to Liberation Serif, DejaVu Serif, FreeSerif or Times New Roman, whichever is found first.
/// A missing bold or italic face is simulated from the regular one; a missing family is taken from the
/// other family, then from any .ttf file. With no TrueType font at all it throws (Debian: fonts-dejavu-core).
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    internal const string Sans = "Helvetica";
    internal const string Serif = "Times";

    private static readonly object Gate = new();
    private static bool installed;

    // File names by style: regular, bold, italic, bold italic.
    private static readonly string[][] SansFiles =
    {
        new[] { "LiberationSans-Regular.ttf", "DejaVuSans.ttf", "FreeSans.ttf", "arial.ttf" },
        new[] { "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf", "FreeSansBold.ttf", "arialbd.ttf" },
        new[] { "LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf", "FreeSansOblique.ttf", "ariali.ttf" },
        new[] { "LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf", "FreeSansBoldOblique.ttf", "arialbi.ttf" },
    };

    private static readonly string[][] SerifFiles =
    {
        new[] { "LiberationSerif-Regular.ttf", "DejaVuSerif.ttf", "FreeSerif.ttf", "times.ttf" },
        new[] { "LiberationSerif-Bold.ttf", "DejaVuSerif-Bold.ttf", "FreeSerifBold.ttf", "timesbd.ttf" },
        new[] { "LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf", "FreeSerifItalic.ttf", "timesi.ttf" },
        new[] { "LiberationSerif-BoldItalic.ttf", "DejaVuSerif-BoldItalic.ttf", "FreeSerifBoldItalic.ttf", "timesbi.ttf" },
    };

    private readonly Lazy<Dictionary<string, string>> files = new(ScanFontFolders);
    private readonly Dictionary<string, byte[]> data = new();

    private SystemFontResolver()
    {
    }

    /// <summary>Makes this PdfSharpCore's font resolver, once per process, before any font is made.</summary>
    internal static void Install()
    {
        lock (Gate)
        {
            if (installed)
                return;
            GlobalFontSettings.FontResolver = new SystemFontResolver();
            installed = true;
        }
    }

    public string DefaultFontName => Sans;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        bool serif = familyName.Contains("Times", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Serif", StringComparison.OrdinalIgnoreCase);
        var family = serif ? SerifFiles : SansFiles;
        var other = serif ? SansFiles : SerifFiles;
        int style = (isBold ? 1 : 0) + (isItalic ? 2 : 0);

        foreach (var names in new[] { family, other })
        {
            if (Find(names[style]) is { } styled)
                return new FontResolverInfo(styled);
            if (Find(names[0]) is { } regular)
                return new FontResolverInfo(regular, isBold, isItalic);
        }

        string any = files.Value.Values.OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault()
            ?? throw new InvalidOperationException(
                "No TrueType font (.ttf) was found in the system font folders; the PDF needs one (on Debian: apt-get install fonts-dejavu-core).");
        return new FontResolverInfo(any, isBold, isItalic);
    }

    public byte[] GetFont(string faceName)
    {
        lock (data)
        {
            if (!data.TryGetValue(faceName, out var bytes))
                data[faceName] = bytes = File.ReadAllBytes(faceName);
            return bytes;
        }
    }

    private string? Find(string[] names)
    {
        foreach (var name in names)
            if (files.Value.TryGetValue(name, out var path))
                return path;
        return null;
    }

    /// <summary>Every .ttf file under the usual font folders, by file name (case-insensitive; first found wins).</summary>
    private static Dictionary<string, string> ScanFontFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(home, ".local", "share", "fonts"),
            Path.Combine(home, ".fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/Library/Fonts",
            "/System/Library/Fonts",
        };
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };

        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", options))
                found.TryAdd(Path.GetFileName(file), file);
        }
        return found;
    }
}
