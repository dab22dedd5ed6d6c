/*
 * Reads the command list, turns it into category header rows and command rows, and sizes one line
 * height so all rows fit in three columns on one page. It then draws the title and each row into a
 * PDF with SkiaSharp. Cancellation is checked once, after the rows are built and before the file
 * is created.
 */
using System;
using System.IO;
using System.Linq;
using OblaRo.Commands;
using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Services;

/// <summary>
/// Writes the hotkey reference as one Letter page of PDF: each command that has a hotkey, grouped by category, in
/// three columns, the type made small enough for all to fit.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IHotkeyCardGenerator))]
public class SkiaHotkeyCardGenerator(Lazy<ICommandManager> commandManager) : IHotkeyCardGenerator
{
    /// <summary>
    /// Sizes are in PDF points: 612 by 792 is a Letter page.
    /// </summary>
    const float Width = 612, Height = 792, Margin = 36, Gap = 12, Columns = 3;

    public void Generate(string outputPdfPath, IExecutionStatus status)
    {
        status.Message = "Creating the hotkey guide";
        // Each category gives one header row with a null hotkey, then its commands sorted by
        // display name, so a null hotkey marks a header when drawing.
        var lines = commandManager.Value.Commands.All
            .Where(c => c.HasHotkey && c.Hotkey is { IsNone: false })
            .GroupBy(c => c.Category)
            .OrderBy(g => g.Key)
            .SelectMany(g => new[] { (Text: g.Key.ToString(), Hotkey: (string?)null) }
                .Concat(g.OrderBy(c => c.DisplayName).Select(c => (Text: c.DisplayName, Hotkey: (string?)c.Hotkey.DisplayName))))
            .ToList();
        status.CancellationToken.ThrowIfCancellationRequested();

        // The 24 points above the rows leave room for the 16-point title.
        var top = Margin + 24;
        // Columns is a float, so the division is not truncated: 50 rows over 3 columns gives
        // Ceiling(16.67) = 17 rows per column.
        var rows = (int)Math.Ceiling(lines.Count / Columns);
        // Capped at 12 points, so short lists are not drawn large. For 17 rows, (792 - 36 - 60) /
        // 17 is about 40.9, so the height is 12. For 100 rows it is 6.96. Max(rows, 1) avoids
        // dividing by zero when no command has a hotkey.
        var lineHeight = Math.Min(12f, (Height - Margin - top) / Math.Max(rows, 1));
        // (612 - 72 - 24) / 3 = 172 points per column.
        var columnWidth = (Width - 2 * Margin - (Columns - 1) * Gap) / Columns;

        using var stream = File.Create(outputPdfPath);
        using var document = SKDocument.CreatePdf(stream);
        var canvas = document.BeginPage(Width, Height);
        using var regular = new SKFont(SKTypeface.Default, lineHeight * 0.8f);
        using var bold = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), lineHeight * 0.8f);
        using var title = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 16);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        canvas.DrawText($"{Globals.AppName} Hotkey Reference", Margin, Margin + 12, title, paint);
        for (var i = 0; i < lines.Count; i++)
        {
            var (text, hotkey) = lines[i];
            // Integer division fills the columns top to bottom: with 17 rows, row 17 starts the
            // second column.
            var x = Margin + i / rows * (columnWidth + Gap);
            var y = top + (i % rows + 1) * lineHeight;
            if (hotkey is not null)
            {
                // A name too long for the room the hotkey leaves is cut short.
                var room = columnWidth - bold.MeasureText(hotkey) - lineHeight / 2;
                // Each pass drops two characters and adds one ellipsis, so the text shrinks by one
                // character until it fits or only one character is left.
                while (text.Length > 1 && regular.MeasureText(text) > room)
                    text = text[..^2] + "…";
                // The hotkey is right-aligned to the column's right edge.
                canvas.DrawText(hotkey, x + columnWidth, y, SKTextAlign.Right, bold, paint);
            }
            canvas.DrawText(text, x, y, hotkey is null ? bold : regular, paint);
        }
        document.EndPage();
        document.Close();
        status.PercentComplete = 100;
    }
}
