namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// Turns line candidates into numbered transcript lines: a page break or a line number that
/// starts again opens the next page, a page number found on its own line names the page it
/// heads, and unnumbered text continues the line before it.
/// </summary>
public static class TranscriptLineSequencer
{
    public static TranscriptSequenceOutput Sequence(IReadOnlyList<TranscriptLineCandidate> candidates, int detectedLinesPerPage)
    {
        var output = new TranscriptSequenceOutput();
        var lines = output.Lines;

        int page = 0;
        int? headerPage = null;
        bool breakPending = false;
        bool pageHasLines = false;
        TranscriptParsedLine? previous = null;

        foreach (var candidate in candidates)
        {
            if (candidate.IsPageBreak)
            {
                // A page closes only once it holds a line, so two breaks in a row open one page.
                breakPending |= pageHasLines;
                continue;
            }

            if (candidate.PageHeaderNumber is { } number)
            {
                // A number seen after the page's lines (a footer) names this page, not the next.
                if (!pageHasLines || breakPending)
                    headerPage = number;
                continue;
            }

            int? lineNumber = candidate.LineNumber;
            // A loosely aligned number that breaks the count is more likely text that begins
            // with a number.
            if (lineNumber is { } loose && candidate.LineNumberIsLooselyAligned && previous is not null
                && loose != previous.Line + 1 && !(breakPending && loose == 1))
            {
                lineNumber = null;
            }

            if (lineNumber is not { } lineNo)
            {
                if (previous is null)
                {
                    output.DiscardedCount++;
                    continue;
                }

                string text = candidate.LineNumber is not null && candidate.UnnumberedText.Length > 0
                    ? candidate.UnnumberedText
                    : candidate.Text;
                if (text.Length > 0)
                    previous.Text = previous.Text.Length > 0 ? previous.Text + " " + text : text;
                previous.VideoTime ??= candidate.VideoTime;
                output.ContinuationCount++;
                continue;
            }

            bool newPage = previous is null || breakPending || lineNo <= previous.Line
                || candidate.ExplicitPage is { } explicitPage && explicitPage != page;
            if (newPage)
            {
                int next = previous is null ? 1 : page + 1;
                int assigned = candidate.ExplicitPage ?? headerPage ?? next;
                if (previous is not null && assigned <= page)
                {
                    // A page number that goes backwards is not believed.
                    assigned = next;
                    output.RenumberedPageCount++;
                }

                page = assigned;
                headerPage = null;
                breakPending = false;
            }

            previous = new TranscriptParsedLine
            {
                Page = page,
                Line = lineNo,
                Prefix = candidate.Prefix,
                Text = candidate.Text,
                VideoTime = candidate.VideoTime,
                SourceIndex = candidate.SourceIndex,
            };
            lines.Add(previous);
            pageHasLines = true;
        }

        output.LinesPerPage = detectedLinesPerPage > 0
            ? detectedLinesPerPage
            : lines.Count > 0 ? lines.Max(l => l.Line) : 0;
        return output;
    }
}
