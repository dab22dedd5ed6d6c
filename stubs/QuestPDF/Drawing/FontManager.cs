// Stand-in for QuestPDF (not served here): the font table that fonts are registered with.
using SkiaSharp;

namespace QuestPDF.Drawing;

public static class FontManager
{
    private static readonly List<SKTypeface> _typefaces = new();

    /// <summary>Reads the whole font from the stream, so the caller may dispose it afterwards.</summary>
    public static void RegisterFont(Stream stream)
    {
        using var data = SKData.Create(stream);
        var typeface = SKTypeface.FromData(data) ?? throw new ArgumentException("The stream holds no font.", nameof(stream));
        lock (_typefaces)
            _typefaces.Add(typeface);
    }
}
