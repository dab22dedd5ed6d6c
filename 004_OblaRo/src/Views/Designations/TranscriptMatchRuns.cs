using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Helpers for rendering one transcript row's text with the search-match ranges highlighted. The caller
/// controls the palette by passing one of the preset instances.
/// </summary>
public static class TranscriptMatchRuns
{
    /// <summary>
    /// Builds the run sequence for one transcript row. Each match range becomes a <see cref="Run"/>
    /// styled with the bold weight plus <see cref="Palette.MatchForeground"/> (and the active match
    /// gets <see cref="Palette.ActiveMatchBackground"/> / <see cref="Palette.ActiveMatchForeground"/>
    /// overrides on top). Plain (non-matching) text flows through unstyled.
    /// </summary>
    /// <param name="line">The transcript line view-model the caller is rendering.</param>
    /// <param name="palette">The surface-specific palette.</param>
    /// <returns>The ordered run collection.</returns>
    public static List<Run> Build(ITranscriptLineViewModel? line, Palette palette)
    {
        var runs = new List<Run>();
        if (line is null)
        {
            return runs;
        }

        var text = line.Item?.Text ?? string.Empty;
        var info = line.MatchInfo;

        // Project matches to spans on this line; ignore the row when nothing matched.
        var ranges = info.Matches
            .Select(m => (Match: m, Span: m.Spans.FirstOrDefault(s => ReferenceEquals(s.Line, line))))
            .Where(t => t.Span is not null)
            .OrderBy(t => t.Span!.Range.Begin);

        var cursor = 0;
        foreach (var (match, span) in ranges)
        {
            var begin = span!.Range.Begin;
            // Adding one turns an inclusive end into an exclusive one, so a range Begin 4, End 7
            // covers four characters, 4 to 7.
            var end = span.Range.End + 1; // Range.End is inclusive-of-last-char, runs need exclusive end.

            // Defensive clip — if a search-tree span ever disagrees with the current Item.Text length
            // (stale spans mid-edit), fall back to plain text rather than throwing on Substring.
            if (begin < cursor)
            {
                // Overlapping matches are trimmed to start where the previous run ended, so no
                // character is emitted twice.
                begin = cursor;
            }

            if (end > text.Length)
            {
                // Clipping to the text length keeps Substring from throwing when a span runs past
                // the end of the line.
                end = text.Length;
            }

            if (begin >= end)
            {
                // A span left empty or inverted by clipping adds no run and leaves the cursor
                // where it was.
                continue;
            }

            if (begin > cursor)
            {
                // The plain text between the previous match and this one is emitted unstyled, so
                // the runs still cover the whole line in order.
                runs.Add(new Run(text.Substring(cursor, begin - cursor)));
            }

            var highlighted = new Run(text.Substring(begin, end - begin)) { FontWeight = FontWeights.Bold };
            if (palette.MatchForeground is not null)
            {
                highlighted.Foreground = palette.MatchForeground;
            }

            // The active match is compared by reference, so only the very same match object gets
            // the active colours.
            if (ReferenceEquals(match, info.ActiveMatch))
            {
                if (palette.ActiveMatchBackground is not null)
                {
                    highlighted.Background = palette.ActiveMatchBackground;
                }

                // A null active foreground falls back to the shared match colour, and if both are
                // null the inherited foreground stays.
                var activeFg = palette.ActiveMatchForeground ?? palette.MatchForeground;
                if (activeFg is not null)
                {
                    highlighted.Foreground = activeFg;
                }
            }

            runs.Add(highlighted);
            // The cursor only ever moves forward, to the exclusive end of the last emitted match.
            cursor = end;
        }

        if (cursor < text.Length)
        {
            // Text after the last match, or the whole line when nothing matched, is added as one
            // plain run.
            runs.Add(new Run(text.Substring(cursor)));
        }

        return runs;
    }

    /// <param name="MatchForeground">Foreground brush applied to every match span. Null = inherit.</param>
    /// <param name="ActiveMatchBackground">Background brush applied only to the active match.</param>
    /// <param name="ActiveMatchForeground">Foreground brush applied only to the active match (falls
    /// back to <paramref name="MatchForeground"/> when null).</param>
    public sealed record Palette(Brush? MatchForeground, Brush? ActiveMatchBackground, Brush? ActiveMatchForeground)
    {
        /// <summary>Edit-dialog palette — black match text, yellow highlight on the active match.</summary>
        public static Palette EditDialog { get; } = new(
            MatchForeground: Brushes.Black,
            ActiveMatchBackground: Brushes.Yellow,
            ActiveMatchForeground: null);
    }
}
