using System.Text.RegularExpressions;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// Finds the running header/footer — the same few lines repeated next to page break after page break.
/// Such a line is never numbered, so it cannot be a continuation of spoken text.
/// </summary>
public static class TranscriptHeaderFooterMarker
{
    private const int AdjacencyWindow = 2;

    public static void Mark(TranscriptSourceDocument doc, TranscriptDocumentProfile profile)
    {
        // With fewer than three page breaks there are too few repeats to tell a running header
        // from ordinary text, so nothing is marked.
        if (profile.PageBreakCount < 3)
        {
            return;
        }

        var lines = doc.Lines;
        var adjacent = new List<TranscriptSourceLine>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].IsPageBreak)
            {
                CollectNeighbors(lines, i, adjacent);
            }
        }

        // For example, 10 page breaks need 5 repeats, while 4 breaks still need 3, never fewer.
        var minOccurrences = Math.Max(3, profile.PageBreakCount / 2);

        // Lines are grouped by normalized text; whitespace-only lines normalize to nothing and are
        // never marked.
        var repeated = adjacent.GroupBy(l => Normalize(l.Text))
            .Where(g => g.Key.Length > 0 && g.Count() >= minOccurrences);

        foreach (var group in repeated)
        {
            foreach (var line in group)
            {
                line.IsHeaderOrFooter = true;
            }
        }
    }

    private static void CollectNeighbors(IReadOnlyList<TranscriptSourceLine> lines, int breakIndex, List<TranscriptSourceLine> collected)
    {
        foreach (var direction in new[] { -1, +1 })
        {
            var count = 0;
            // Up to two non-empty lines are examined on each side, stopping early at another page
            // break; empty lines do not use up the window.
            for (var n = breakIndex + direction; n >= 0 && n < lines.Count && count < AdjacencyWindow; n += direction)
            {
                var line = lines[n];
                if (line.IsPageBreak)
                {
                    break;
                }

                if (line.IsEmpty)
                {
                    continue;
                }

                // A line that is not eligible still uses up a slot, so the window never reaches
                // past it. A line near two breaks can be collected once for each.
                if (IsEligible(line.Text))
                {
                    collected.Add(line);
                }

                count++;
            }
        }
    }

    private static bool IsEligible(string text)
    {
        if (TranscriptPatterns.LabeledPageNumber.IsMatch(text) || TranscriptPatterns.BareNumber.IsMatch(text))
        {
            return false;
        }

        var line = TranscriptPatterns.LinePrefix.Match(text);
        if (line.Success && line.Groups["text"].Value.Trim().Length > 0)
        {
            // A numbered line with text is a spoken line. A running header is never numbered.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Case and runs of whitespace are ignored, so "Page  Header" and "PAGE HEADER" fall in the
    /// same group.
    /// </summary>
    private static string Normalize(string text) => Regex.Replace(text.Trim().ToUpperInvariant(), @"\s+", " ");
}
