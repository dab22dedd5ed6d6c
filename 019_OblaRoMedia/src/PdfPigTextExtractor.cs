/*
 * Extracts the native text layer of a PDF page by page, returning each word with a page-relative
 * box and a count of unreadable glyphs. Open parses the stream into a Session that holds the
 * PdfDocument until disposed. GetPage groups letters into words, strips unmapped characters
 * through Clean, skips words left empty, and maps each box through Normalize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OblaRo.Services.TextRecognition;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace OblaRo.Media;

/// <summary>
/// Reads native text layers with the PdfPig reader.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPdfTextExtractor))]
public sealed partial class PdfPigTextExtractor : IPdfTextExtractor
{
    /// <summary>
    /// One options instance shared by every Open call; lenient parsing lets the reader tolerate
    /// malformed files.
    /// </summary>
    private static readonly ParsingOptions _options = new()
    {
        UseLenientParsing = true,
        ClipPaths = false
    };

    public IPdfTextSession Open(Stream pdf) => new Session(PdfDocument.Open(pdf, _options));

    /// <summary>
    /// Takes the min and max over all four corners, so a rotated box still yields its axis-aligned
    /// extent, and flips Y because PDF space starts at the bottom left; e.g. x 100..200, y 700..750
    /// on a 600x800 page gives x 0.1667, y 0.0625, width 0.1667, height 0.0625.
    /// </summary>
    internal static NormalizedBox Normalize(PdfRectangle box, double width, double height)
    {
        // A zero or negative page size returns an all-zero box instead of dividing by it.
        if (width <= 0 || height <= 0) return default;
        double left = Math.Min(Math.Min(box.BottomLeft.X, box.BottomRight.X), Math.Min(box.TopLeft.X, box.TopRight.X));
        double right = Math.Max(Math.Max(box.BottomLeft.X, box.BottomRight.X), Math.Max(box.TopLeft.X, box.TopRight.X));
        double bottom = Math.Min(Math.Min(box.BottomLeft.Y, box.BottomRight.Y), Math.Min(box.TopLeft.Y, box.TopRight.Y));
        double top = Math.Max(Math.Max(box.BottomLeft.Y, box.BottomRight.Y), Math.Max(box.TopLeft.Y, box.TopRight.Y));
        float x = (float)Math.Clamp(left / width, 0, 1);
        float y = (float)Math.Clamp(1 - top / height, 0, 1);
        float maxX = (float)Math.Clamp(right / width, 0, 1);
        float maxY = (float)Math.Clamp(1 - bottom / height, 0, 1);
        return new NormalizedBox(x, y, Math.Max(0, maxX - x), Math.Max(0, maxY - y));
    }

    /// <summary>
    /// Flags the replacement character, control characters and the Private Use Area; one such
    /// character marks the whole string, and an empty string returns false.
    /// </summary>
    internal static bool IsUnmapped(string value)
    {
        foreach (char character in value)
            if (character == '\uFFFD' || char.IsControl(character) || character is >= '\uE000' and <= '\uF8FF')
                return true;
        return false;
    }

    // Drops the glyphs IsUnmapped counts and the spaces around the word, so a word made only of
    // them comes out empty.
    private static string Clean(string value)
    {
        var text = new StringBuilder(value.Length);
        foreach (char character in value)
            if (!IsUnmapped(character.ToString())) text.Append(character);
        return text.ToString().Trim();
    }

    private sealed class Session(PdfDocument document) : IPdfTextSession
    {
        public int PageCount => document.NumberOfPages;

        public PdfPageText GetPage(int pageNumber)
        {
            Page page = document.GetPage(pageNumber);
            double width = page.Width;
            double height = page.Height;
            var words = new List<string>();
            var boxes = new List<NormalizedBox>();
            int unmapped = 0;
            foreach (Word word in page.GetWords(NearestNeighbourWordExtractor.Instance))
            {
                string text = Clean(word.Text);
                // Words dropped here add nothing to the unmapped count.
                if (text.Length == 0) continue;
                // Counts letters, not characters, so a multi-character letter counts once.
                foreach (Letter letter in word.Letters)
                    if (IsUnmapped(letter.Value)) unmapped++;
                words.Add(text);
                boxes.Add(Normalize(word.BoundingBox, width, height));
            }
            return new PdfPageText(pageNumber, width, height, page.Rotation.Value, words, boxes, unmapped);
        }

        public void Dispose() => document.Dispose();
    }
}
