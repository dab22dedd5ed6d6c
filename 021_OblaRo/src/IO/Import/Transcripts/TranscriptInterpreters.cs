/*
 * Four ways of reading a transcript source document into a parse result, each gated by
 * CanInterpret and reporting a Name, Prior and IsDefinitive flag. PageLine and WordTable turn the
 * document's own printed numbers into line candidates and hand them, in source order, to
 * TranscriptLineSequencer together with the profile's detected lines per page. JusticePremier and
 * Reflow have no numbers to read: they collect reflow inputs, wrap them with TranscriptReflower at
 * a width clamped from the profile's typical text length, and flag the result as fabricated
 * structure. The interpreters keep no state of their own; they only read the document and profile.
 */
using System.Linq;
using System.Text.RegularExpressions;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// For transcripts that carry their own page and line numbers in the text.
/// </summary>
public class PageLineTranscriptInterpreter : ITranscriptInterpreter
{
    public string Name => "PageLine";

    public double Prior => 1.0;

    public bool IsDefinitive => false;

    /// <summary>
    /// Applies only when at least 30% of the profile's lines look numbered.
    /// </summary>
    public bool CanInterpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile) =>
        profile.NumberedFraction >= 0.3;

    public TranscriptParseResult Interpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile, IExecutionStatus? status)
    {
        // Candidates stay in document order because the sequencer relies on that order; lines for
        // which ToCandidate returns null are simply left out.
        var candidates = new List<TranscriptLineCandidate>();
        foreach (var line in doc.Lines)
        {
            status.ThrowIfCancellationRequested();
            var candidate = ToCandidate(line, profile);
            if (candidate is not null)
            {
                candidates.Add(candidate);
            }
        }

        var seq = TranscriptLineSequencer.Sequence(candidates, profile.DetectedLinesPerPage);

        // Diagnostics is filled through a collection initializer, which adds to the list the
        // result already holds rather than replacing it.
        var result = new TranscriptParseResult
        {
            InterpreterName = Name,
            Lines = seq.Lines,
            LinesPerPage = seq.LinesPerPage,
            Diagnostics = { $"{seq.ContinuationCount} continuation(s) merged, {seq.DiscardedCount} un-numbered line(s) discarded." }
        };

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match decides: header/footer lines are dropped,
    /// page breaks become markers, blank lines are dropped, then a labelled page number, then a
    /// lone number, then a numbered line, and anything left becomes unnumbered text.
    /// </summary>
    public static TranscriptLineCandidate? ToCandidate(TranscriptSourceLine line, TranscriptDocumentProfile profile)
    {
        if (line.IsHeaderOrFooter)
        {
            return null;
        }

        if (line.IsPageBreak)
        {
            return new TranscriptLineCandidate { SourceIndex = line.Index, IsPageBreak = true };
        }

        if (string.IsNullOrWhiteSpace(line.Text))
        {
            return null;
        }

        // The labelled page test runs before the bare-number test, so a labelled page line is
        // never taken for a line number.
        var labeledPage = TranscriptPatterns.LabeledPageNumber.Match(line.Text);
        if (labeledPage.Success && int.TryParse(labeledPage.Groups["page"].Value, out var headerPage))
        {
            return new TranscriptLineCandidate { SourceIndex = line.Index, PageHeaderNumber = headerPage };
        }

        // A line that is nothing but a number.
        var bareNumber = TranscriptPatterns.BareNumber.Match(line.Text);
        if (bareNumber.Success && int.TryParse(bareNumber.Groups["n"].Value, out var pageNumber))
        {
            var number = bareNumber.Groups["n"];
            var fullText = line.Text.Trim();

            // The trimmed text is wider than the number itself (leading zeros or extra text).
            var threeDigit = fullText.Length > pageNumber.ToString().Length;

            // A line number is never larger than the page is long, and it sits in the line-number column.
            var firstColumnMax = profile.DetectedLinesPerPage > 0 ? profile.DetectedLinesPerPage + 1 : TranscriptDocumentProfile.MaxLineNumber;

            // With 25 detected lines per page the cap is 26, so a lone "27" cannot be a line
            // number; with no detected cycle the cap falls back to MaxLineNumber.
            var plausible = pageNumber >= 1 && pageNumber <= firstColumnMax
                && profile.MatchesLineNumberPadding(fullText.Length, number.Length)
                && !profile.IsOffLineNumberColumn(number.Index + number.Length);

            if (plausible)
            {
                // A plausible lone number is a numbered line whose text is empty.
                return new TranscriptLineCandidate
                {
                    SourceIndex = line.Index,
                    LineNumber = pageNumber,
                    Text = string.Empty,
                    VideoTime = line.VideoTime
                };
            }

            // An implausible number written wider than its value, such as "0031" on a 25-line
            // page, is kept as unnumbered text that still carries BareNumber.
            if (threeDigit)
            {
                // Keep it as an unnumbered line that remembers its bare number.
                return new TranscriptLineCandidate
                {
                    SourceIndex = line.Index,
                    Text = fullText,
                    BareNumber = pageNumber,
                    VideoTime = line.VideoTime
                };
            }

            // Any other implausible lone number, such as a plain "31" on that page, is taken as a
            // page number.
            return new TranscriptLineCandidate
            {
                SourceIndex = line.Index,
                PageHeaderNumber = pageNumber
            };
        }

        var prefixed = TranscriptPatterns.LinePrefix.Match(line.Text);
        // The prefix counts as a line number only if it parses, lies between 1 and MaxLineNumber,
        // sits on the line-number column, matches the expected padding, and is not read as a clock
        // time.
        if (prefixed.Success
            && int.TryParse(prefixed.Groups["line"].Value, out var lineNumber)
            && lineNumber >= 1 && lineNumber <= TranscriptDocumentProfile.MaxLineNumber
            && !profile.IsOffLineNumberColumn(prefixed)
            && profile.MatchesLineNumberPadding(prefixed, line.Text)
            && !IsClockTimeNotPageLine(prefixed, lineNumber, profile))
        {
            // Text is only the part after the prefix, while UnnumberedText keeps the whole trimmed
            // line with its number.
            var candidate = new TranscriptLineCandidate
            {
                SourceIndex = line.Index,
                LineNumber = lineNumber,
                LineNumberIsLooselyAligned = profile.IsLooselyOnLineNumberColumn(prefixed),
                Prefix = prefixed.Groups["prefix"].Value,
                Text = prefixed.Groups["text"].Value.TrimEnd(),
                UnnumberedText = line.Text.Trim(),
                VideoTime = line.VideoTime
            };

            // ExplicitPage is set only when the prefix carried a page part that parses.
            if (prefixed.Groups["page"].Success && int.TryParse(prefixed.Groups["page"].Value, out var explicitPage))
            {
                candidate.ExplicitPage = explicitPage;
            }

            return candidate;
        }

        // Whatever fails every test becomes an unnumbered text candidate with its video time.
        return new TranscriptLineCandidate
        {
            SourceIndex = line.Index,
            Text = line.Text.Trim(),
            VideoTime = line.VideoTime
        };
    }

    // Could the "page:line" prefix really be a clock time? Only if the text carries an am/pm marker,
    // or a confidently detected page is too short for the "line" to fit on it.
    private static bool IsClockTimeNotPageLine(System.Text.RegularExpressions.Match m, int lineNumber, TranscriptDocumentProfile profile)
    {
        // A prefix with no page part cannot be a clock time.
        if (!m.Groups["page"].Success)
        {
            return false;
        }

        // An am/pm marker in the text after the prefix settles it, as in "10:30 am".
        if (TranscriptPatterns.AmPmMarker.IsMatch(m.Groups["text"].Value))
        {
            return true;
        }

        return profile.DetectedLinesPerPage > 0
            && profile.CycleConfidence >= 0.5
            && lineNumber > profile.DetectedLinesPerPage + 1;
    }
}

/// <summary>
/// For transcripts laid out as a table: the line number in one column, the text in the others.
/// </summary>
public class WordTableTranscriptInterpreter : ITranscriptInterpreter
{
    public string Name => "WordTable";

    public double Prior => 1.0;

    public bool IsDefinitive => false;

    /// <summary>
    /// Applies only when all tables together hold at least 10 rows.
    /// </summary>
    public bool CanInterpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile) =>
        doc.Tables.Sum(t => t.Rows.Count) >= 10;

    public TranscriptParseResult? Interpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile, IExecutionStatus? status)
    {
        var columns = ClassifyColumns(doc.Tables);
        // Without a column that is mostly line numbers, the table cannot be read this way and no
        // result is returned.
        if (columns.LineNumberColumn < 0)
        {
            return null;
        }

        var candidates = new List<TranscriptLineCandidate>();
        // This index counts rows and inserted page breaks, not source lines, so it is an ordering
        // key local to the tables.
        var sourceIndex = 0;

        foreach (var table in doc.Tables)
        {
            status.ThrowIfCancellationRequested();

            // Each new table starts a new page.
            if (candidates.Count > 0)
            {
                // A break goes between tables, never before the first one that yields candidates.
                candidates.Add(new TranscriptLineCandidate { SourceIndex = sourceIndex++, IsPageBreak = true });
            }

            foreach (var row in table.Rows)
            {
                // Rows without a line number still become candidates, carrying their text
                // unnumbered.
                var candidate = ToCandidate(row, columns, sourceIndex++);
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }
        }

        var seq = TranscriptLineSequencer.Sequence(candidates, profile.DetectedLinesPerPage);

        return new TranscriptParseResult
        {
            InterpreterName = Name,
            Lines = seq.Lines,
            LinesPerPage = seq.LinesPerPage,
            Diagnostics = { $"line-number column {columns.LineNumberColumn}, timecode column {columns.TimecodeColumn}, {seq.DiscardedCount} row(s) discarded." }
        };
    }

    private static TranscriptLineCandidate? ToCandidate(TranscriptSourceTableRow row, TableColumns columns, int sourceIndex)
    {
        var cells = row.Cells;
        if (cells.Count == 0)
        {
            return null;
        }

        var candidate = new TranscriptLineCandidate { SourceIndex = sourceIndex };

        // Rows may have fewer cells than the column index, so the line-number cell is read only
        // when present.
        if (columns.LineNumberColumn < cells.Count)
        {
            var m = TranscriptPatterns.LinePrefix.Match(cells[columns.LineNumberColumn]);
            if (m.Success
                && int.TryParse(m.Groups["line"].Value, out var n)
                && n >= 1 && n <= TranscriptDocumentProfile.MaxLineNumber)
            {
                candidate.LineNumber = n;
                if (m.Groups["page"].Success && int.TryParse(m.Groups["page"].Value, out var explicitPage))
                {
                    candidate.ExplicitPage = explicitPage;
                }
            }
        }

        // A TimecodeColumn of -1 means none was found, and short rows are skipped the same way.
        if (columns.TimecodeColumn >= 0 && columns.TimecodeColumn < cells.Count)
        {
            var tm = TranscriptPatterns.SyncTimecode.Match(cells[columns.TimecodeColumn]);
            if (tm.Success && TranscriptCleaner.TryParseTimecode(tm.Groups["timecode"].Value, out var t))
            {
                candidate.VideoTime = t;
            }
        }

        // The text is the remaining cells, in order, excluding the two data columns.
        var textCells = new List<string>();
        // Both data columns are skipped and blank cells are dropped, so the text joins only the
        // non-empty remaining cells with single spaces.
        for (var i = 0; i < cells.Count; i++)
        {
            if (i == columns.LineNumberColumn || i == columns.TimecodeColumn)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(cells[i]))
            {
                textCells.Add(cells[i].Trim());
            }
        }

        var text = string.Join(" ", textCells);

        // A leading Q./A. is the speaker prefix.
        var speaker = Regex.Match(text, @"^(?<prefix>Q|A)(\.|\s)\s+");
        // "Q. Where" yields Prefix "Q" and text "Where"; a letter with no dot needs at least two
        // whitespace characters after it to match.
        if (speaker.Success)
        {
            candidate.Prefix = speaker.Groups["prefix"].Value;
            text = text[speaker.Length..];
        }

        candidate.Text = text;
        return candidate;
    }

    private static TableColumns ClassifyColumns(IReadOnlyList<TranscriptSourceTable> tables)
    {
        // Per column index: how many rows reach it, how many of those cells are bare line numbers,
        // and how many are timecodes.
        var tally = new Dictionary<int, (int Total, int Bare, int Timecode)>();

        // Column positions are summed across every table first, then classified once.
        foreach (var row in tables.SelectMany(t => t.Rows))
        {
            for (var col = 0; col < row.Cells.Count; col++)
            {
                if (!tally.TryGetValue(col, out var score))
                {
                    score = default;
                }

                score.Total++;

                var cell = row.Cells[col];
                // Leading zeros are stripped before parsing, so "007" counts as 7; "000" trims to
                // nothing, fails to parse and is not counted.
                if (TranscriptPatterns.BareNumber.IsMatch(cell)
                    && int.TryParse(cell.Trim().TrimStart('0'), out var n)
                    && n >= 1 && n <= TranscriptDocumentProfile.MaxLineNumber)
                {
                    score.Bare++;
                }
                else if (TranscriptPatterns.Timecode.IsMatch(cell) || TranscriptPatterns.ShortLeadingTimecode.IsMatch(cell))
                {
                    score.Timecode++;
                }

                tally[col] = score;
            }
        }

        var lineNumberColumn = -1;
        var timecodeColumn = -1;

        // Columns are visited left to right and those with fewer than 5 cells are ignored; the
        // first with at least 70% bare numbers becomes the line-number column, and a column picked
        // that way is never also the timecode column. With 40 rows, 28 bare cells are enough.
        foreach (var (col, score) in tally.OrderBy(kv => kv.Key))
        {
            if (score.Total < 5)
            {
                continue;
            }

            if (lineNumberColumn < 0 && score.Bare >= score.Total * 0.7)
            {
                lineNumberColumn = col;
            }
            else if (timecodeColumn < 0 && score.Timecode >= score.Total * 0.5)
            {
                timecodeColumn = col;
            }
        }

        return new TableColumns(lineNumberColumn, timecodeColumn);
    }

    /// <summary>
    /// Each index is -1 when no column qualified.
    /// </summary>
    private readonly record struct TableColumns(int LineNumberColumn, int TimecodeColumn);
}

/// <summary>
/// For transcripts made of timed blocks: a bracketed stamp line with the video time, followed by the
/// spoken text. The document has no line numbers, so the pagination is rebuilt by reflowing the
/// timed utterances.
/// </summary>
public class JusticePremierTranscriptInterpreter : ITranscriptInterpreter
{
    /// <summary>
    /// Each of these must open one of the first 12 non-empty lines for the document to be claimed.
    /// </summary>
    private static readonly string[] SignatureMarkers = { "Evidence Title:", "Last edited by", "This transcript starts at" };

    public string Name => "JusticePremier";

    public double Prior => 1.0;

    /// This pagination is reconstructed, not extracted — nothing below may override it.
    public bool IsDefinitive => true;

    /// <summary>
    /// Matching is ordinal and at the line start, so case or leading text stops a match.
    /// </summary>
    public bool CanInterpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile)
    {
        // Every signature marker must open one of the first non-empty lines.
        var head = doc.Lines.Where(l => !l.IsEmpty).Take(12).Select(l => l.Text).ToList();

        return SignatureMarkers.All(m => head.Any(t => t.StartsWith(m, StringComparison.Ordinal)));
    }

    public TranscriptParseResult? Interpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile, IExecutionStatus? status)
    {
        // No timed blocks means this reading does not apply, and no result is returned.
        var utterances = ParseUtterances(doc, status);
        if (utterances.Count == 0)
        {
            return null;
        }

        // Captions are trimmed before reflow, so the reflowed lines are built from the shortened
        // text.
        RemoveRepeatedSpeakerCaptions(utterances);

        // The wrap width stays within 60 to 120; a typical length of 45 becomes 60.
        var columns = Math.Clamp(profile.TypicalTextLength, 60, 120);
        var lines = TranscriptReflower.Reflow(utterances, profile.LinesPerPageOrDefault, columns);

        return new TranscriptParseResult
        {
            InterpreterName = Name,
            Lines = lines,
            LinesPerPage = profile.LinesPerPageOrDefault,
            // There were never any line numbers in this; the pagination is made up by the reflow.
            StructureIsFabricated = true,
            ReflowInputs = utterances,
            Diagnostics = { $"{utterances.Count} timed utterance(s)." }
        };
    }

    /// <summary>
    /// Every line is tried as a stamp and the index always moves past it; a stamp then consumes the
    /// non-empty lines after it up to a blank line, and lines that are neither stamps nor block
    /// text are skipped.
    /// </summary>
    private static List<TranscriptReflowInput> ParseUtterances(TranscriptSourceDocument doc, IExecutionStatus? status)
    {
        var utterances = new List<TranscriptReflowInput>();
        var lines = doc.Lines;
        var i = 0;

        while (i < lines.Count)
        {
            status.ThrowIfCancellationRequested();

            // The bracketed stamp that opens each block; the time follows the last '/'.
            var header = lines[i].RawText;
            i++;

            // A stamp must contain '[', '/' and ':', and the text after its last '/' with the
            // closing bracket trimmed must parse as a timecode.
            if (header.Contains('[') && header.Contains('/') && header.Contains(':')
                && TranscriptCleaner.TryParseTimecode(header.Split('/').Last().Trim().TrimEnd(']').Trim(), out var time))
            {
                var texts = new List<string>();
                while (i < lines.Count && !lines[i].IsEmpty)
                {
                    texts.Add(lines[i].RawText.Trim());
                    i++;
                }

                // A stamp with no text lines under it produces no utterance.
                if (texts.Count > 0)
                {
                    // After the loop, i points past the block, so subtracting the text count gives
                    // the list position of its first text line: a stamp at 4 with text at 5 and 6
                    // leaves i at 7, giving 5.
                    utterances.Add(new TranscriptReflowInput
                    {
                        Text = string.Join(" ", texts),
                        VideoTime = time,
                        SourceIndex = i - texts.Count
                    });
                }
            }
        }

        return utterances;
    }

    // When consecutive utterances carry the same speaker caption, drop the repeats so the output
    // reads as normal dialogue.
    private static void RemoveRepeatedSpeakerCaptions(List<TranscriptReflowInput> utterances)
    {
        // Walking backwards means each utterance is compared with a predecessor not yet trimmed,
        // so in a run of three with the same caption both repeats are removed; walking forwards
        // would compare against already-trimmed text.
        for (var i = utterances.Count - 1; i > 0; i--)
        {
            if (OblaRo.Transcripts.TranscriptToolkit.TryGetSpeakerCaption(utterances[i - 1].Text, out var prevCaption)
                && OblaRo.Transcripts.TranscriptToolkit.TryGetSpeakerCaption(utterances[i].Text, out var caption)
                && prevCaption.Equals(caption, StringComparison.OrdinalIgnoreCase))
            {
                // The caption length is cut from the start of the text and the rest is trimmed.
                utterances[i].Text = utterances[i].Text[caption.Length..].Trim();
            }
        }
    }
}

/// <summary>
/// The plain reading of a document that carries no positional markers: each non-empty source line
/// becomes reflow input, and the result is paginated by text length.
/// </summary>
public class ReflowTranscriptInterpreter : ITranscriptInterpreter
{
    public string Name => "Reflow";

    /// A last resort. Its pagination is a reflow by text length.
    public double Prior => 0.25;

    public bool IsDefinitive => false;

    /// <summary>
    /// Applies to any document with at least one text line.
    /// </summary>
    public bool CanInterpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile) => profile.TextLineCount > 0;

    public TranscriptParseResult Interpret(TranscriptSourceDocument doc, TranscriptDocumentProfile profile, IExecutionStatus? status)
    {
        var inputs = ToReflowInputs(doc);

        // Math.Max(40, 120) is always 120, so the width lies between 40 and 120.
        var columns = Math.Clamp(profile.TypicalTextLength, 40, Math.Max(40, 120));

        var lines = TranscriptReflower.Reflow(inputs, profile.LinesPerPageOrDefault, columns);

        return new TranscriptParseResult
        {
            InterpreterName = Name,
            Lines = lines,
            LinesPerPage = profile.LinesPerPageOrDefault,
            // There were never any line numbers in this; the pagination is made up by the reflow.
            StructureIsFabricated = true,
            ReflowInputs = inputs
        };
    }

    /// <summary>
    /// Blank lines and lines marked as running header or footer are left out; each input keeps its
    /// source line's own Index and video time.
    /// </summary>
    public static List<TranscriptReflowInput> ToReflowInputs(TranscriptSourceDocument doc) => doc.Lines
        .Where(l => !l.IsEmpty && !l.IsHeaderOrFooter)
        .Select(l => new TranscriptReflowInput { Text = l.Text.Trim(), VideoTime = l.VideoTime, SourceIndex = l.Index })
        .ToList();
}
