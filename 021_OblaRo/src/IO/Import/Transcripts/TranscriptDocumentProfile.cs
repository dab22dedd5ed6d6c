using System.Text.RegularExpressions;

namespace OblaRo.IO.Import.Transcripts;


/// <summary>
///     Structural statistics gathered before interpretation, which the interpreters and the scorer
///     consult.
///
///     None of these measurements decides anything alone. A high <see cref="NumberedFraction"/>
///     supports a transcript being line-numbered, but a low one does not rule that mode out. The
///     numbering cycle in particular matters: a value that recurs before the numbers restart is how
///     the page size surfaces in a transcript that has lost its page breaks.
/// </summary>
public class TranscriptDocumentProfile
{
    /// <summary>
    ///     The page size assumed when no numbering cycle is detected.
    /// </summary>
    public const int DefaultLinesPerPage = 25;

    /// <summary>
    ///     The largest line number a transcript plausibly carries.
    /// </summary>
    public const int MaxLineNumber = 99;

    /// <summary>
    ///     The largest line number read as a genuine sequence value.
    ///
    ///     A transcript's content text can carry larger numbers, so a value past this is read as a
    ///     quantity and never mistaken for a line number.
    /// </summary>
    public const int MaxPlausibleLineNumber = 99;

    /// <summary>
    ///     Hard ceiling on how far a line-initial number may stray from the established gutter
    ///     column before the column is considered off rather than merely loose. Real gutters drift
    ///     only a column or two once digit-length variation within a two-digit line number is
    ///     factored out; <see cref="LineNumberColumnTolerance"/> is observed within the borders of
    ///     this limit.
    /// </summary>
    public const int MaxLineNumberColumnTolerance = 3;

    /// <summary>
    ///     The number of line numbers needed before a line-number column is established.
    /// </summary>
    private const int MinLinesForStyle = 20;


    /// <summary>
    ///     The number of lines in the document.
    /// </summary>
    public int LineCount { get; private set; }

    /// <summary>
    ///     The number of lines that carry text, excluding page-break-only lines.
    /// </summary>
    public int TextLineCount { get; private set; }

    /// <summary>
    ///     The number of explicit page breaks encountered in the document.
    /// </summary>
    public int PageBreakCount { get; private set; }

    /// <summary>
    ///     The number of text lines that begin with a line number prefix.
    /// </summary>
    public int NumberedLineCount { get; private set; }

    /// <summary>
    ///     The number of text lines whose line-number prefix also includes a page number.
    /// </summary>
    public int PageLinePrefixCount { get; private set; }

    /// <summary>
    ///     The number of text lines carrying a timecode.
    /// </summary>
    public int TimecodeCount { get; private set; }

    /// <summary>
    ///     The page size inferred from a recurring line numbering cycle, or 0 when no cycle could
    ///     be claimed.
    /// </summary>
    public int DetectedLinesPerPage { get; private set; }

    /// <summary>
    ///     A 0..1 measure of how regular the numbering cycle is.
    /// </summary>
    public double CycleConfidence { get; private set; }

    /// <summary>
    ///     The longest text line in the document, in characters.
    /// </summary>
    public int MaxTextLength { get; private set; }

    /// <summary>
    ///     The 95th percentile line length: the typical width of this transcript, robust against the
    ///     rare run-on that would distort <see cref="MaxTextLength"/>.
    /// </summary>
    public int TypicalTextLength { get; private set; }

    /// <summary>
    ///     Gets the page size the pipeline repairs toward and the scorer measures matches against.
    ///     <see cref="DetectedLinesPerPage"/> when a numbering cycle was established; otherwise
    ///     <see cref="DefaultLinesPerPage"/>.
    /// </summary>
    public int LinesPerPageOrDefault => DetectedLinesPerPage > 0 ? DetectedLinesPerPage : DefaultLinesPerPage;

    /// <summary>
    ///     Gets a value indicating whether the line-number column has been established for the
    ///     transcript.
    /// </summary>
    public bool IsLineNumberColumnEstablished => LineNumberEndColumn >= 0;

    /// <summary>
    ///     Gets the character index immediately after the line number in the established column, or
    ///     -1 when no column was established.
    /// </summary>
    public int LineNumberEndColumn { get; private set; } = -1;

    /// <summary>
    ///     Gets the number of characters of variation tolerated about the established
    ///     <see cref="LineNumberEndColumn"/>.
    /// </summary>
    public int LineNumberColumnTolerance { get; private set; } = MaxLineNumberColumnTolerance;

    /// <summary>
    ///     Indicates whether a pattern match's line number falls within the rules for being aligned
    ///     against the line number column.
    /// </summary>
    /// <param name="m">The matched instance.</param>
    /// <returns>Whether the line number column is beyond the established margin.</returns>
    public bool IsOffLineNumberColumn(Match m) => IsOffLineNumberColumn(m.Groups["line"].Index + m.Groups["line"].Length);

    /// <summary>
    ///     Indicates whether the line number ending at a given character is off column.
    /// </summary>
    /// <param name="endColumn">
    ///     The character one past the line number's last digit.
    /// </param>
    /// <returns>
    ///     True when the column is established and the line number ends beyond the column margin.
    /// </returns>
    public bool IsOffLineNumberColumn(int endColumn) =>
        IsLineNumberColumnEstablished &&
        Math.Abs(endColumn - LineNumberEndColumn) > MaxLineNumberColumnTolerance;


    /// <summary>
    ///     Indicates whether the match has a strong or loose alignment with the profile.
    /// </summary>
    /// <param name="m">Match to check.</param>
    /// <returns>Whether the match is mostly off column but perhaps still valid.</returns>
    public bool IsLooselyOnLineNumberColumn(Match m)
    {
        // Never when the line number carries a page number.
        if (m.Groups["page"].Success)
        {
            // A page-prefixed number is either on the column or off it, never loose.
            return false;
        }

        int endColumn = m.Groups["line"].Index + m.Groups["line"].Length;

        // This is true only between LineNumberColumnTolerance and MaxLineNumberColumnTolerance.
        // When the tolerance is 3, that band is empty and the result is always false.
        return
            IsLineNumberColumnEstablished &&
            Math.Abs(endColumn - LineNumberEndColumn) > LineNumberColumnTolerance &&
            !IsOffLineNumberColumn(endColumn);
    }


    /// <summary>
    ///     Gets a value indicating whether the transcript's established line numbers are
    ///     zero-padded.
    /// </summary>
    public bool LineNumbersAreZeroPadded { get; private set; }


    /// <summary>
    ///     Gets the rendered width of a zero-padded line-number token. Zero when
    ///     <see cref="LineNumbersAreZeroPadded"/> is false.
    /// </summary>
    public int ZeroPaddedLineNumberWidth { get; private set; }


    /// <summary>
    ///     Gets a value indicating whether enough one-digit line numbers were seen to establish a
    ///     padding style.
    /// </summary>
    public bool IsPaddingStyleEstablished { get; private set; }


    /// <summary>
    ///     Indicates whether a matched line number's padded width is consistent with the page's
    ///     established padding style.
    /// </summary>
    /// <param name="m">Match to check.</param>
    /// <param name="text">The source text of the match. Pass as a parameter, as this is repeatedly called in a loop.</param>
    /// <returns>Whether the match is valid.</returns>
    public bool MatchesLineNumberPadding(Match m, string text) => MatchesLineNumberPadding(TokenWidth(m, text), m.Groups["line"].Length);


    /// <summary>
    ///     Indicates whether a line number's rendered width is consistent with the page's established
    ///     padding style.
    /// </summary>
    /// <param name="tokenWidth">
    ///     The rendered width of the line-number token, sign excluded.
    /// </param>
    /// <param name="digitCount">The number of significant digits the line number carries.</param>
    public bool MatchesLineNumberPadding(int tokenWidth, int digitCount)
    {
        // Without an established style, or without padding on the token, any width is accepted.
        if (!IsPaddingStyleEstablished || tokenWidth <= digitCount)
        {
            // A token no wider than its digits has no leading zeros, so the check passes.
            return true;
        }

        // An established unpadded style rejects every zero-padded token. A padded style accepts
        // only the usual width, so "07" passes and "007" fails when the width is 2.
        return LineNumbersAreZeroPadded && tokenWidth == ZeroPaddedLineNumberWidth;
    }


    /// <summary>
    ///     Gets the rendered width of the line-number token beginning a match, sign excluded.
    /// </summary>
    private static int TokenWidth(Match m, string text)
    {
        Group line = m.Groups["line"];

        int start = line.Index;

        // Walks left over leading zeros only. For example, "007" with line group "7" has width 3.
        while (start > 0 && text[start - 1] == '0')
        {
            start--;
        }

        return line.Index + line.Length - start;
    }


    /// <summary>
    ///     Gets the fraction of text lines carrying a line number, or zero when the document has no
    ///     text lines.
    /// </summary>
    public double NumberedFraction => TextLineCount == 0 ? 0.0 : (double)NumberedLineCount / TextLineCount;


    /// <summary>
    ///     Gets the fraction of text lines whose prefix carries an embedded page number (the
    ///     <c>pp.N-L</c> form), or zero when the document has no text lines.
    /// </summary>
    public double PageLinePrefixFraction => TextLineCount == 0 ? 0.0 : (double)PageLinePrefixCount / TextLineCount;


    /// <summary>
    ///     Measures a cleaned document.
    /// </summary>
    /// <param name="doc">The cleaned document.</param>
    /// <returns>Its profile.</returns>
    public static TranscriptDocumentProfile Build(TranscriptSourceDocument doc)
    {
        TranscriptDocumentProfile profile = new()
        {
            LineCount = doc.Lines.Count,
        };

        // This must run before the counting loop. The column and padding checks there stay
        // permissive until this has set up their state.
        EstablishLineNumberColumn(doc, profile);

        List<int> lineNumbers = [];
        List<int> textLengths = [];

        foreach (TranscriptSourceLine line in doc.Lines)
        {
            if (line.IsPageBreak)
            {
                profile.PageBreakCount++;
                continue;
            }

            if (string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            profile.TextLineCount++;

            // VideoTime is set only for parsed synchronizer timecodes, so stripped but unparsed
            // timecodes are not counted.
            if (line.VideoTime is not null)
            {
                profile.TimecodeCount++;
            }

            Match m = TranscriptPatterns.LinePrefix.Match(line.Text);

            // A line number counts only when it sits on the established column and matches the
            // padding style.
            if (m.Success &&
                int.TryParse(m.Groups["line"].Value, out int number) &&
                number is >= 1 and <= MaxPlausibleLineNumber &&
                !profile.IsOffLineNumberColumn(m) &&
                profile.MatchesLineNumberPadding(m, line.Text))
            {
                profile.NumberedLineCount++;
                lineNumbers.Add(number);

                if (m.Groups["page"].Success)
                {
                    profile.PageLinePrefixCount++;
                }

                // Measures the content after the prefix, so the gutter does not add to the width.
                textLengths.Add(m.Groups["text"].Value.TrimEnd().Length);
            }
            else
            {
                textLengths.Add(line.Text.TrimEnd().Length);
            }
        }

        if (textLengths.Count > 0)
        {
            profile.MaxTextLength = textLengths.Max();

            List<int> sorted = textLengths.OrderBy(l => l).ToList();
            // Nearest-rank 95th percentile. For example, 20 lengths give index (19 × 0.95) = 18,
            // which is the 19th smallest.
            profile.TypicalTextLength = sorted[(int)((sorted.Count - 1) * 0.95)];
        }

        // Receives only numbers that passed the column and padding checks, in document order.
        DetectCycle(lineNumbers, profile);

        return profile;
    }


    /// <summary>
    ///     Establishes the transcript's line-number column by finding the character position that
    ///     line-initial digit runs consistently end at. This anchors line-number matching: a stray
    ///     number that does not end at the column is rejected as an off-column match even when it
    ///     falls within the plausible numeric range. Also establishes the padding style of the line
    ///     numbers. Leaves <see cref="LineNumberEndColumn"/> at -1 when no single column dominates.
    /// </summary>
    /// <param name="doc">The cleaned document.</param>
    /// <param name="profile">The document profile to update.</param>
    private static void EstablishLineNumberColumn(TranscriptSourceDocument doc, TranscriptDocumentProfile profile)
    {
        // First, find all lines in the document with a plausible line number.
        List<(Match match, string text)> withIndex = [];

        foreach (TranscriptSourceLine line in doc.Lines)
        {
            if (line.IsPageBreak || string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            Match m = TranscriptPatterns.LinePrefix.Match(line.Text);

            if (m.Success &&
                int.TryParse(m.Groups["line"].Value, out int number) &&
                number is >= 1 and <= MaxPlausibleLineNumber)
            {
                withIndex.Add((m, line.Text));
            }
        }

        // Only one-digit line numbers with text reveal padding: the width of each token, leading
        // zeros included, against its single digit.
        List<(int End, int Tolerance)> widths = withIndex
            .Where(x => x.match.Groups["text"].Value.Trim().Length > 0 && x.match.Groups["line"].Length == 1)
            .Select(x => (End: TokenWidth(x.match, x.text), Tolerance: 1))
            .ToList();

        // With enough samples the padding style is established; the line numbers are padded when
        // at least half of the samples carry leading zeros, to their most common width.
        if (widths.Count >= 10)
        {
            profile.IsPaddingStyleEstablished = true;

            // Tolerance is always 1 here, so "padded" means a width above one digit.
            List<(int End, int Tolerance)> padded = [.. widths.Where(x => x.End > x.Tolerance)];

            if (padded.Count >= widths.Count * 0.5)
            {
                profile.LineNumbersAreZeroPadded = true;
                // The most common padded width becomes the only accepted padded width. On a tie,
                // the width seen first wins.
                profile.ZeroPaddedLineNumberWidth = padded.GroupBy(x => x.End).OrderByDescending(g => g.Count()).First().Key;
            }
        }

        // Only line numbers consistent with the padding style are candidates for the column.
        List<(Match match, string text)> anyIndex = withIndex
            .Where(x => profile.MatchesLineNumberPadding(x.match, x.text))
            .ToList();

        // Line numbers without a page prefix anchor the column when there are enough of them.
        List<(Match match, string text)> anchors = [.. anyIndex.Where(x => !x.match.Groups["page"].Success)];

        List<int> column = (anchors.Count >= MinLinesForStyle ? anchors : anyIndex)
            .Select(x => x.match.Groups["line"].Index + x.match.Groups["line"].Length)
            .ToList();

        // With fewer than 20 candidates, LineNumberEndColumn stays -1 and every column check
        // passes.
        if (column.Count < MinLinesForStyle)
        {
            return;
        }

        // Find the most frequent column.
        int mode = column
            .GroupBy(c => c)
            .OrderByDescending(g => g.Count())
            .First()
            .Key;

        List<int> clustered = [.. column.Where(c => Math.Abs(c - mode) <= MaxLineNumberColumnTolerance)];

        // At least 70% must fall within 3 of the mode. For example, 40 numbers need 28 clustered.
        if (clustered.Count < column.Count * 0.7)
        {
            return;
        }

        profile.LineNumberEndColumn = mode;

        // Tight when nine in ten sit within one column of the mode, otherwise wide.
        int tight = clustered.Count(c => Math.Abs(c - mode) <= 1);

        // The wide value equals MaxLineNumberColumnTolerance.
        profile.LineNumberColumnTolerance = tight >= clustered.Count * 0.9 ? 1 : 3;
    }


    /// <summary>
    ///     Detects a line-numbering cycle -- the sequence counting up and restarting on each page --
    ///     and from it the page size.
    /// </summary>
    /// <param name="lineNumbers">The established line numbers read forward through the transcript.</param>
    /// <param name="profile">The document profile to update.</param>
    private static void DetectCycle(List<int> lineNumbers, TranscriptDocumentProfile profile)
    {
        // With fewer than 10 numbers, DetectedLinesPerPage stays 0 and LinesPerPageOrDefault
        // yields 25.
        if (lineNumbers.Count < 10)
        {
            return;
        }
        List<int> restarts = [];

        // A restart is a step down to three or less after a run of at least five non-descending
        // numbers; the number before it is the last line of a page.
        int before = 1;

        for (int i = 1; i < lineNumbers.Count; i++)
        {
            if (lineNumbers[i] < lineNumbers[i - 1])
            {
                // For example, 1..25 followed by 1 records 25. A dip from 14 to 12 inside a page
                // resets the run without recording anything.
                if (before >= 5 && lineNumbers[i] <= 3)
                {
                    restarts.Add(lineNumbers[i - 1]);
                }

                before = 1;
            }
            else
            {
                before++;
            }
        }

        if (restarts.Count == 0)
        {
            // No restart was seen. When there are at least half as many line numbers as the
            // largest of them, the largest is taken as the page size, with low confidence.
            int max = lineNumbers.Max();

            // For example, 1..18 with no restart gives 18 numbers against a maximum of 18, so the
            // page size is 18.
            if (lineNumbers.Count >= max * 0.5)
            {
                profile.DetectedLinesPerPage = max;
                profile.CycleConfidence = 0.25;
            }

            return;
        }

        IGrouping<int, int> cycle = restarts
            .GroupBy(c => c)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key)
            .First();

        profile.DetectedLinesPerPage = cycle.Key;

        // Confidence is the share of an established cycle's restarts that agree with it. Restarts
        // spread across several counts mean there is no single page size to assert.
        profile.CycleConfidence = (double)cycle.Count() / restarts.Count;
    }
}
