/*
 * Imports a line-numbered plain-text transcript as a one-segment deposition. After the lines load,
 * OnLinesLoaded blanks video timecodes and form feeds, finds page boundaries from runs of line
 * numbers, numbers pages from a page label near a page start, and reads the deponent name and date
 * from the file name and opening text. If no page label is found, it asks for transcript details
 * and reflows the text into fixed-size pages instead. ImportLine turns each line that has a page
 * and line number into a TranscriptLineDto, folding repeated line numbers into the previous entry.
 * OnComplete confirms the details through the transcript toolkit, builds the DepositionDto and
 * hands it to DepositionMediaImport, optionally adding the results to a notebook.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OblaRo.IO.Import;

public class TranscriptsTextImportLegacy : TextImport<TranscriptTextLine>
{
    /// <summary>
    /// Matches one of . : ? ! followed by three or more spaces; CleanText rewrites each match to
    /// the mark plus exactly two spaces, so "Yes.     OK" becomes "Yes.  OK".
    /// </summary>
    public static readonly Regex TooManySpacesAfterPunctuation = new Regex("(?<punc>[\\.:?!])(?<spaces> ){3,}");
    public static readonly Regex LineRegex = new Regex("^\\W*(0*(?<page>\\d+):)?0*(?<line>\\d+)((?<padding>\\s+)((?<prefix>Q|A)(\\.|\\s)\\s+)?(?<text>.*))?$");
    /// <summary>
    /// Matches a line holding only a page label such as "pg 14" or "Page 014", capturing 14 without
    /// leading zeros; a line with no digits also matches but leaves the page group empty, so the
    /// int.TryParse that reads it fails.
    /// </summary>
    private static readonly Regex PageNoText = new Regex("^\\s*(p|pg|page)*\\D*\\s*0*(?<page>\\d*)\\s*$");
    /// <summary>
    /// Finds an h:mm:ss or hh:mm:ss timecode, with an optional one- to three-digit fraction,
    /// anywhere in a line.
    /// </summary>
    private static readonly Regex Timecode1 = new Regex("\\W*(?<timecode>\\d?\\d:\\d\\d:\\d\\d(\\.\\d\\d?\\d?)?).*");
    /// <summary>
    /// Fallback for a line that starts with a d:dd or dd:dd timecode, two spaces and then a digit,
    /// as in "12:34  5 text"; the two spaces belong to the captured timecode.
    /// </summary>
    private static readonly Regex Timecode2 = new Regex("^\\s*(?<timecode>\\d?\\d:\\d\\d  )\\s*\\d.*");
    /// <summary>
    /// Looks for a heading such as "DEPOSITION OF FIRST LAST" with an optional middle name; the
    /// keywords are case-insensitive and the match needs a carriage return somewhere after the
    /// name.
    /// </summary>
    private static readonly Regex DepoName = new Regex("((?i)deposition upon oral examination|deposition|examination|interview)\\s+((?i)of:?)[.\\s]*(?<first>[\\p{L}\\-]+)( (?<middle>[\\p{L}\\.\\-]+))? (?<last>[\\p{L}\\-\\.]+),?.*\\r");
    /// <summary>
    /// Matches "deposition of [30(b)(6)] corporate representative for COMPANY", optionally followed
    /// by the witness name in parentheses.
    /// </summary>
    private static readonly Regex DepoName30b6_v1 = new Regex("(?i)(deposition|examination|interview)\\s+of:?[.\\s]*(30\\(b\\)\\(6\\))?\\s+?corporate\\s+representative\\s+for\\s+(?<company>[\\p{L}0-9\\.,/\\s]+)\\s*(\\((?<first>[\\p{L}\\-]+)( (?<middle>[\\p{L}\\.\\-]+))? (?<last>[\\p{L}\\-\\.]+)\\))?");
    /// <summary>
    /// Matches "30(b)(6) deposition of COMPANY" followed, after a carriage return, by "by FIRST
    /// [MIDDLE] LAST".
    /// </summary>
    private static readonly Regex DepoName30b6_v2 = new Regex("(?i)30\\(b\\)\\(6\\)\\s((?i)deposition|examination|interview)\\s+((?i)of:?)[.\\s]*(?<company>[\\p{L}0-9\\.,/ ]+)\\r\\s+((?i)by)\\s+(?<first>[\\p{L}\\-]+)( (?<middle>[\\p{L}\\.\\-]+))? (?<last>[\\p{L}\\-\\.]+)?.*\\r");
    /// <summary>
    /// Matches a written date with a 19xx or 20xx year, either "Month D, YYYY" (day in day2) or
    /// "Dth of Month, YYYY" (day in day1); month names are case-insensitive.
    /// </summary>
    private static readonly Regex DepoDate = new Regex("((?<day1>\\d\\d?)( ?((?i)st|nd|rd|th)? ((?i)of )?))?(?<month>(?i)january|february|march|april|may|june|july|august|september|october|november|december)( (?<day2>\\d\\d?)( ?((?i)st|nd|rd|th))?)?(, (?<year>(19|20)\\d\\d))");
    /// <summary>
    /// Matches a file name like "YYYY-MM-DD Dep. Tr. of First Middle Last.txt", where the date
    /// separators may be '.', '-' or absent, the middle name is optional and a three- or
    /// four-letter extension is required.
    /// </summary>
    private static readonly Regex DepoFilenameDateFirstLast = new Regex("(?<year>[0-9]{4})[\\.-]{0,1}(?<month>[0-9]{2})[\\.-]{0,1}(?<day>[0-9]{2}) Dep\\. Tr\\. of (?<first>[\\p{L}\\.\\-]+)( (?<middle>[\\p{L}\\.\\-]+))? (?<last>[\\p{L}\\-\\.]+)\\s*\\.[\\p{L}]{3,4}$");
    /// <summary>
    /// Same file-name form with the name written "Last, First Middle"; the shared group names let
    /// SetNameAndDate read both forms the same way.
    /// </summary>
    private static readonly Regex DepoFilenameDateLastFirst = new Regex("(?<year>[0-9]{4})[\\.-]{0,1}(?<month>[0-9]{2})[\\.-]{0,1}(?<day>[0-9]{2}) Dep\\. Tr\\. of (?<last>[\\p{L}\\.\\-]+), (?<first>[\\p{L}\\-\\.]+)( (?<middle>[\\p{L}\\.\\-]+))?\\s*\\.[\\p{L}]{3,4}$");

    /// <summary>
    /// Receives the imported depositions in OnComplete; null, as passed by the two-argument
    /// constructor, skips that step.
    /// </summary>
    private Notebook AddToNotebook { get; }

    public TranscriptsTextImportLegacy(string path, IImportContext importContext) : this(path, null, importContext)
    {
    }

    public TranscriptsTextImportLegacy(string path, Notebook addToNotebook, IImportContext importContext) : base(
        path, importContext)
    {
        AddToNotebook = addToNotebook;
    }

    /// <summary>
    /// The last line that started a DTO in ImportLine; a following line with the same line number
    /// is treated as its continuation.
    /// </summary>
    protected TranscriptTextLine PreviousImportedLine { get; set; }

    /// <summary>
    /// Set by ReflowLines after the user has already supplied transcript details, so OnComplete
    /// prompts only if needed rather than always.
    /// </summary>
    protected bool SuppressTranscriptInfoPromptOnComplete { get; set; }

    /// <summary>
    /// Starts at zero; FindPages may set it from an early page range's length, OnLinesLoaded raises
    /// it to the highest line number on any numbered page, and ReflowLines takes it from the user's
    /// answer.
    /// </summary>
    protected int LinesPerPage { get; set; }

    /// <summary>
    /// Filled by ImportLine in import order; OnComplete uses the first and last entries as the
    /// segment bounds and throws when it is empty.
    /// </summary>
    protected List<TranscriptLineDto> Lines { get; } = new List<TranscriptLineDto>();

    protected bool IsNonDepoTranscript { get; set; }

    protected string DeponentFirstName { get; set; }

    protected string DeponentLastNameOrTranscriptName { get; set; }

    protected DateTime? TranscriptDate { get; set; }

    protected override Task ImportLine(TranscriptTextLine line, IExecutionStatus status)
    {
        // Drops lines outside any detected page (page 0) or without a line number, and empty lines
        // except the padding ReflowLines adds; && binds tighter than ||, so padding passes only
        // when it has a page and line.
        if (!line.HasTranscriptPageLine || line.IsEmpty && !line.IsIntentionallyLeftBlank)
        {
            return Task.CompletedTask;
        }

        // Consecutive raw lines share a line number when TryFindNextPageRange carried a number
        // over wrapped or unnumbered text; only the line number is compared, not the page.
        if (PreviousImportedLine?.TranscriptLineNumber == line.TranscriptLineNumber)
        {
            if (LinesPerPage >= line.TranscriptLineNumber)
            {
                var last = Lines.LastOrDefault();
                if (last?.Text != null && last.Text.Length < 100)
                {
                    var spaceBetweenExisting = last.Text.Length > 0 ? " " : string.Empty;
                    last.Text += spaceBetweenExisting + line.Text.Trim();
                }
            }

            return Task.CompletedTask;
        }

        if (!line.TryGetLineRegexText(out string text, out string prefix))
        {
            return Task.CompletedTask;
        }

        // Continuations return before this point, so several of them in a row all merge into the
        // same DTO.
        PreviousImportedLine = line;

        // Lines without a video time start at 0 seconds and count as synched only when they have
        // both a time and non-blank text.
        var startTime = line.TranscriptVideoTime?.TotalSeconds ?? 0;
        var isSynched = line.TranscriptVideoTime != null && !string.IsNullOrWhiteSpace(text);

        var lineDto = new TranscriptLineDto
        {
            Page = line.TranscriptPageNumber,
            Line = line.TranscriptLineNumber,
            Prefix = prefix,
            Text = text,
            VideoId = 1,
            VideoStart = startTime,
            IsSynched = isSynched.ToYesNull()
        };

        Lines.Add(lineDto);
        return Task.CompletedTask;
    }

    protected override async Task<IReadOnlyArray<TranscriptTextLine>> OnLinesLoaded(
        IReadOnlyArray<TranscriptTextLine> lines, IExecutionStatus status)
    {
        // Cleaning must come before anything calls GetLineRegexMatch, because each line caches its
        // first match and would not re-parse edited text.
        CleanLines(lines);

        // FindPages also rewrites TranscriptLineNumber on every line inside each range, which the
        // page numbering and ImportLine rely on.
        var pageIndexRangesByPage = FindPages(lines);

        if (!TryFindFirstPageNumber(lines, pageIndexRangesByPage, out int firstPageNumber, out int firstPageIndex))
        {
            //likely this is simply a flat, newline-delimited text file (not legit hand-delivered transcript .txt format). 
            //reflow the lines.
            return await ReflowLines(lines);
        }

        // The label found belongs to range firstPageIndex, so numbering steps back to the first
        // range: a label of 3 on range index 2 numbers the ranges 1, 2, 3 and onward. The floor of
        // 1 keeps pages positive; lines between ranges keep page 0.
        var pageNumber = Math.Max(1, firstPageNumber - firstPageIndex);
        foreach (var pageIndexRange in pageIndexRangesByPage)
        {
            for (int index = pageIndexRange.Begin; index <= pageIndexRange.End; index++)
            {
                lines[index].TranscriptPageNumber = pageNumber;
            }

            pageNumber++;
        }

        SetNameAndDate(lines);

        //set lines per page now that lines are parsed
        var maxLinesPerPage = LinesPerPage;

        // Page 0 holds lines outside every range and is left out of the count.
        var linesByPageDict = lines.GroupBy(l => l.TranscriptPageNumber);
        foreach (var pageKVP in linesByPageDict)
        {
            if (pageKVP.Key == 0)
                continue;

            var pageMaxLineNo = pageKVP.Select(p => p.TranscriptLineNumber).DefaultIfEmpty(LinesPerPage).Max();

            if (pageMaxLineNo > maxLinesPerPage)
            {
                maxLinesPerPage = pageMaxLineNo;
            }
        }

        // LinesPerPage only grows here: pages numbered up to 25 plus one page reaching 28 give 28.
        LinesPerPage = maxLinesPerPage;

        return lines;
    }

    protected override async Task OnComplete(IExecutionStatus status)
    {
        // No line had both a page and a line number, so the file is not in a recognised transcript
        // format.
        if (Lines.Count == 0)
        {
            throw new FileImportFormatException(this);
        }

        // Passes true for a known non-deposition transcript and null otherwise, never false.
        bool? tryGetNonDepoInfo = IsNonDepoTranscript ? true : null;

        // After a reflow the user has already answered, so the prompt is shown only if needed;
        // otherwise it is always shown, with the detected name, date and LinesPerPage passed in.
        var transcriptInfo = await this.ImportContext.TranscriptToolkit.GetTranscriptInfo(DeponentFirstName,
            DeponentLastNameOrTranscriptName, TranscriptDate, null, tryGetNonDepoInfo, Path, LinesPerPage,
            SuppressTranscriptInfoPromptOnComplete
                ? ShowUserPrompt.IfNeeded
                : ShowUserPrompt.Always);

        // With no info returned, nothing is imported and no exception is raised.
        if (!transcriptInfo.HasValue)
        {
            return;
        }

        if (transcriptInfo.Value.IsNonDepoTranscript)
        {
            DeponentLastNameOrTranscriptName = transcriptInfo.Value.TranscriptName;
            IsNonDepoTranscript = true;
        }
        else
        {
            DeponentFirstName = transcriptInfo.Value.DeponentFirstName;
            DeponentLastNameOrTranscriptName = transcriptInfo.Value.DeponentLastName;
        }

        TranscriptDate = transcriptInfo.Value.Date;

        string time = null;
        var date = TranscriptDate.ToTranscriptDateString();
        // Time stays null unless the date carries a time of day.
        if (TranscriptDate.HasTime())
        {
            time = TranscriptDate.ToTranscriptTimeString();
        }

        // Lines keeps import order, so its first and last entries bound the single segment.
        var firstPgLn = new PageLine(Lines[0].Page, Lines[0].Line);
        var lastPgLn = new PageLine(Lines[^1].Page, Lines[^1].Line);

        var depoDto = new DepositionDto(IsNonDepoTranscript)
        {
            Date = date,
            Time = time,
            DepoFirstName = DeponentFirstName,
            DepoLastName = DeponentLastNameOrTranscriptName,
            LinesPerPage = LinesPerPage,

            Segments =
            [
                new DepositionSegmentDto
                {
                    Id = 1,
                    FirstPgLn = firstPgLn.PgLn,
                    LastPgLn = lastPgLn.PgLn,
                    TranscriptLines = Lines.ToArray()
                }
            ]
        };

        var transcriptDtos = ReadOnlyArray.AsReadOnlyArrayOf(depoDto);

        // The DTO and this importer go to DepositionMediaImport for the actual import; its
        // ImportedMedia is filtered to Deposition instances before notebook insertion.
        var mediaImport = new DepositionMediaImport(transcriptDtos, this);
        await mediaImport.Import(status);

        var depos = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();

        if (AddToNotebook != null && depos.Count > 0)
        {
            await ImportContext.Repository.Write(w =>
                w.InsertNotebooks(depos, AddToNotebook));
        }
    }

    private async Task<IReadOnlyArray<TranscriptTextLine>> ReflowLines(IReadOnlyArray<TranscriptTextLine> lines)
    {
        // The detected name and date are passed to the prompt below; lines per page is passed as
        // null because none could be detected.
        SetNameAndDate(lines);

        var transcriptInfo = await this.ImportContext.TranscriptToolkit.GetTranscriptInfo(
            DeponentFirstName,
            DeponentLastNameOrTranscriptName,
            TranscriptDate, null, IsNonDepoTranscript ? true : null, Path, null, ShowUserPrompt.Always);

        // Unlike OnComplete, a missing answer here cancels the whole import.
        if (!transcriptInfo.HasValue)
        {
            throw new OperationCanceledException();
        }

        SuppressTranscriptInfoPromptOnComplete = true;
        // The user's answers replace the detected values; for a non-deposition transcript the
        // first name is cleared and the last-name field holds the transcript name.
        IsNonDepoTranscript = transcriptInfo.Value.IsNonDepoTranscript;
        LinesPerPage = transcriptInfo.Value.LinesPerPage;
        TranscriptDate = transcriptInfo.Value.Date;

        if (IsNonDepoTranscript)
        {
            DeponentFirstName = null;
            DeponentLastNameOrTranscriptName = transcriptInfo.Value.TranscriptName;
        }
        else
        {
            DeponentFirstName = transcriptInfo.Value.DeponentFirstName;
            DeponentLastNameOrTranscriptName = transcriptInfo.Value.DeponentLastName;
        }

        var newLines = new List<TranscriptTextLine>();

        var pageNumber = 0;
        var lineNumber = 0;
        var index = -1;

        // Read before reflowing so the padding lines at the end inherit the last original line's
        // video time.
        TimeSpan? lastVideoTime = lines[^1].TranscriptVideoTime;

        foreach (var line in lines)
        {
            // Each source line is split into pieces no longer than the user's maximum line length;
            // empty pieces are skipped and get no number.
            var reflowedRawLines = ReflowLine(line, transcriptInfo.Value.MaxLineLength);

            foreach (var reflowedRawLine in reflowedRawLines)
            {
                if (reflowedRawLine.IsEmpty)
                {
                    continue;
                }

                lineNumber++;
                index++;

                if (lineNumber > transcriptInfo.Value.LinesPerPage)
                {
                    lineNumber = 1;
                }

                reflowedRawLine.TranscriptLineNumber = lineNumber;
                if (lineNumber == 1)
                {
                    pageNumber++;
                }

                reflowedRawLine.TranscriptPageNumber = pageNumber;
                reflowedRawLine.Index = index;
                newLines.Add(reflowedRawLine);
            }
        }

        // A file with no text still gets page 1, so the padding below produces one full blank
        // page.
        if (pageNumber == 0)
        {
            pageNumber++;
        }

        while (lineNumber < LinesPerPage)
        {
            lineNumber++;
            index++;

            var newLine = new TranscriptTextLine
            {
                Index = index,
                TranscriptVideoTime = lastVideoTime,
                TranscriptLineNumber = lineNumber,
                TranscriptPageNumber = pageNumber,
                Text = string.Empty,
                IsIntentionallyLeftBlank = true
            };

            newLines.Add(newLine);
        }

        lines = newLines.AsReadOnlyArray();
        return lines;
    }

    /// <summary>
    /// Returns the original line object when its trimmed text fits; otherwise new lines carrying
    /// only text and video time, leaving page, line and index for ReflowLines to assign.
    /// </summary>
    private static IReadOnlyList<TranscriptTextLine> ReflowLine(TranscriptTextLine line, int maxLength)
    {
        var text = line.Text.Trim();

        if (text.Length <= maxLength)
        {
            return new[] { line };
        }

        var lines = new List<TranscriptTextLine>();

        while (text.Length > maxLength)
        {
            // FindBreak gives the position just after the last whitespace within the first
            // maxLength characters; with maxLength 10, "the quick brown fox" breaks at 10 into
            // "the quick" and "brown fox".
            var breakAt = FindBreak(text, maxLength);
            if (breakAt <= 0) //nowhere before maxlen to break so we hard break
            {
                breakAt = maxLength; //just break at max len
            }

            var line2 = text[..breakAt];

            lines.Add(new TranscriptTextLine
            {
                Text = line2.Trim(),
                TranscriptVideoTime = line.TranscriptVideoTime
            });

            // The remainder is trimmed so the next piece does not begin with the breaking space.
            text = text[breakAt..].Trim();
        }

        if (text.Length > 0)
        {
            lines.Add(new TranscriptTextLine
            {
                Text = text,
                TranscriptVideoTime = line.TranscriptVideoTime
            });
        }

        return lines;
    }

    /// <summary>
    /// Scans back from maxLength - 1 to index 1 for whitespace and returns the index after it, or
    /// -1 when there is none, which makes ReflowLine cut mid-word at maxLength.
    /// </summary>
    private static int FindBreak(string t, int maxLength)
    {
        for (int index = maxLength - 1; index > 0; index--)
        {
            if (char.IsWhiteSpace(t[index]))
            {
                return index + 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns page index ranges in file order; each search starts after the previous range's end,
    /// so ranges never overlap.
    /// </summary>
    private IReadOnlyArray<RangeI> FindPages(IReadOnlyArray<TranscriptTextLine> lines)
    {
        var pageRanges = new List<RangeI>();
        var startAt = 0;

        //first find the boundaries of each page. each page should start with a line num of 1 and end with a line number 
        //of 25 (preferably).
        while (TryFindNextPageRange(lines, startAt, out var exclusiveRange))
        {
            //iterate from the end of the page backwards since the last couple lines on a page
            //may be reversed (e.g., 28, 27, 26, 25 on a 25-line page). 
            var maxLineNumber = 0;
            for (int index = exclusiveRange.End; index >= exclusiveRange.Begin; index--)
            {
                var lineNo = lines[index].TranscriptLineNumber;
                if (lineNo > 0)
                {
                    maxLineNumber = lineNo;
                }
            }

            //certain converted transcripts contain stray line numbers (26, 27, ...) on new lines.
            //This is an attempt to fix that.
            if (maxLineNumber > LinesPerPage && pageRanges.Count < 15)
            {
                // Only one of the first 15 ranges can set LinesPerPage here, from the range's
                // length; OnLinesLoaded later raises it to the largest line number seen.
                LinesPerPage = exclusiveRange.Length;
            }

            // Checks that the range ended past the search start, so each iteration moves forward.
            Guard.IsTrue(exclusiveRange.End > startAt, "didAdvance");
            pageRanges.Add(exclusiveRange);

            startAt = exclusiveRange.End + 1;
        }

        return pageRanges.AsReadOnlyArray();
    }

    /// <summary>
    /// Sets the name and date properties only when a name or date is actually found, leaving
    /// earlier values otherwise. Names are tried in order: file-name patterns, then 30(b)(6)
    /// headings, then a general deposition heading.
    /// </summary>
    private void SetNameAndDate(IReadOnlyArray<TranscriptTextLine> lines)
    {
        bool hasFirstLast = false;
        bool hasDate = false;

        var fileName = System.IO.Path.GetFileName(this.Path);
        TranscriptToolkit.GetDeponentNameAndDate(System.IO.Path.GetFileNameWithoutExtension(Path), null, out var deponentFirstName,
            out var deponentLastName, out var transcriptName, out var transcriptDate);

        // A name part equal to "trial" marks the transcript as non-deposition.
        if (deponentFirstName.Equals("trial", StringComparison.OrdinalIgnoreCase) ||
            deponentLastName.Equals("trial", StringComparison.OrdinalIgnoreCase))
        {
            IsNonDepoTranscript = true;
        }

        // A year of 1900 or earlier, including an unset DateTime, counts as no date, so the text
        // is searched instead.
        hasDate = transcriptDate.Year > 1900;

        var sb = new StringBuilder();

        // The search text is the first 75 non-empty lines, uppercased, with line numbers and Q/A
        // prefixes stripped where LineRegex matches and whole text used where it does not; blank
        // stripped text is skipped.
        foreach (var line in lines.Where(l => !l.IsEmpty).Take(75))
        {
            if (line.TryGetLineRegexText(out string text, out string prefix))
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.AppendLine(text.ToUpper());
                }
            }
            else
            {
                sb.AppendLine(line.Text.ToUpper());
            }
        }

        var chunk = sb.ToString();

        if (!hasFirstLast)
        {
            // These patterns need the extension, so they run on the full file name rather than the
            // extension-less one given to the toolkit.
            foreach (var regex in new[] { DepoFilenameDateFirstLast, DepoFilenameDateLastFirst })
            {
                var match = regex.Match(fileName);
                if (match.Success)
                {
                    // Names are lower-cased and then title-cased, so "LAST" becomes "Last".
                    var first = match.Groups["first"].Value?.ToLower().Titleize();
                    var last = match.Groups["last"].Value?.ToLower().Titleize();
                    if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(last))
                    {
                        deponentFirstName = first;
                        deponentLastName = last;
                        hasFirstLast = true;
                        break;
                    }
                }
            }

            if (!hasFirstLast)
            {
                // A match counts only when both the first and last groups are non-blank; the first
                // such pattern wins.
                foreach (var regex in new[] { DepoName30b6_v1, DepoName30b6_v2 })
                {
                    var match = regex.Match(chunk);
                    if (match.Success)
                    {
                        var first = match.Groups["first"].Value?.ToLower().Titleize();
                        var last = match.Groups["last"].Value?.ToLower().Titleize();
                        if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(last))
                        {
                            deponentFirstName = first;
                            deponentLastName = last;
                            hasFirstLast = true;
                            break;
                        }
                    }
                }

                if (!hasFirstLast)
                {
                    var match = DepoName.Match(chunk);
                    if (match.Success)
                    {
                        var first = match.Groups["first"].Value?.ToLower().Titleize();
                        var last = match.Groups["last"].Value?.ToLower().Titleize();
                        // Rejects "date" and "taken", so a heading such as "DEPOSITION OF DATE
                        // TAKEN" is not read as a name.
                        if (!string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(last) &&
                            !first.Equals("date", StringComparison.OrdinalIgnoreCase) &&
                            !last.Equals("date", StringComparison.OrdinalIgnoreCase) &&
                            !first.Equals("taken", StringComparison.OrdinalIgnoreCase) &&
                            !last.Equals("taken", StringComparison.OrdinalIgnoreCase))
                        {
                            deponentFirstName = first;
                            deponentLastName = last;
                            hasFirstLast = true;
                        }
                    }
                }
            }
        }

        if (!hasDate)
        {
            //                  Thursday, February 14, 2008
            var match = DepoDate.Match(chunk);
            if (match.Success && int.TryParse(match.Groups["year"].Value, out var year))
            {
                var month = match.Groups["month"].Value;
                if (!string.IsNullOrWhiteSpace(month))
                {
                    // Prefers the day after the month and falls back to the day before it; with
                    // neither, day stays 0 and the range check below rejects the date.
                    if (!int.TryParse(match.Groups["day2"].Value, out var day))
                    {
                        if (!int.TryParse(match.Groups["day1"].Value, out day))
                        {
                            day = 0;
                        }
                    }

                    // The parts are rebuilt into "Month D, YYYY" text for DateTime.TryParse, which
                    // also rejects a day that the month lacks.
                    if (day >= 1 && day <= 31 && DateTime.TryParse($"{month} {day}, {year}", out var deponentDate))
                    {
                        transcriptDate = deponentDate;
                        hasDate = true;
                    }
                }
            }
        }

        if (hasFirstLast)
        {
            DeponentFirstName = deponentFirstName;
            DeponentLastNameOrTranscriptName = deponentLastName;
        }

        if (hasDate)
        {
            TranscriptDate = transcriptDate;
        }
    }

    /// <summary>
    /// Both steps edit Text in place, timecodes first.
    /// </summary>
    private static void CleanLines(IReadOnlyList<TranscriptTextLine> lines)
    {
        ReplaceInlineTimecodes(lines);
        ReplaceProblematicCharacters(lines);
    }

    /// <summary>
    /// Each timecode is overwritten by the same number of spaces so the line number and text keep
    /// their columns; string.Replace blanks every occurrence of it in the line.
    /// </summary>
    private static void ReplaceInlineTimecodes(IReadOnlyList<TranscriptTextLine> lines)
    {
        //replace timecodes on video transcripts
        foreach (var line in lines)
        {
            var text = line.Text;

            var match = Timecode1.Match(text);
            if (match.Success)
            {
                var timecode = match.Groups["timecode"].Value;
                var replace = new string(' ', timecode.Length);
                line.Text = text.Replace(timecode, replace);
            }
            else
            {
                // Timecode2 is tried only when Timecode1 finds nothing.
                match = Timecode2.Match(text);
                if (match.Success)
                {
                    var timecode = match.Groups["timecode"].Value;
                    var replace = new string(' ', timecode.Length);
                    line.Text = text.Replace(timecode, replace);
                }
            }
        }
    }

    private static void ReplaceProblematicCharacters(IReadOnlyList<TranscriptTextLine> lines)
    {
        foreach (var line in lines)
        {
            // replace page breaks with a space so we keep lined up correctly 
            line.Text = line.Text.Replace("\f", " ");
        }
    }

    /// <summary>
    /// Walks the ranges in order and returns the first page label found with the index of its
    /// range; false when there are no lines, no ranges or no label anywhere, which sends
    /// OnLinesLoaded to reflow.
    /// </summary>
    private static bool TryFindFirstPageNumber(IReadOnlyArray<TranscriptTextLine> lines,
        IReadOnlyArray<RangeI> pageRanges, out int firstPageNumber, out int pageRangeIndex)
    {
        const int LinesToSearch = 5;
        pageRangeIndex = -1;
        firstPageNumber = 0;

        if (lines.Count == 0 || pageRanges.Count == 0)
        {
            return false;
        }

        foreach (var pageIndexRange in pageRanges)
        {
            pageRangeIndex++;

            //search through, for each page, to see if there's a page number that we need to know
            //this would be a 1-line text, maybe with some formatting. just digits and pg maybe.
            var line = lines[pageIndexRange.Begin];
            // A "page:line" number on the range's first line wins first; "3:1" gives page 3.
            if (line.TryGetLineRegexPageNumber(out var pageNo))
            {
                firstPageNumber = pageNo;
                return true;
            }

            // Otherwise up to five lines above the range are scanned without reaching the previous
            // range: with Begin 30 and the previous range ending at 20, indices 29 to 25 are
            // checked; if it ended at 27, only 29 and 28.
            int minIndex = pageRangeIndex > 0 ? pageRanges[pageRangeIndex - 1].End : -1;
            if (minIndex < Math.Max(0, pageIndexRange.Begin - LinesToSearch - 1))
            {
                minIndex = Math.Max(0, pageIndexRange.Begin - LinesToSearch - 1);
            }

            for (int i = pageIndexRange.Begin - 1; i > minIndex; i--)
            {
                line = lines[i];

                var match = PageNoText.Match(line.Text);
                if (match.Success && int.TryParse(match.Groups["page"].Value, out var pageNumber))
                {
                    firstPageNumber = pageNumber;
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryFindNextPageRange(IReadOnlyArray<TranscriptTextLine> lines, int beginIndex,
        out RangeI pageIndexRange)
    {
        pageIndexRange = RangeI.Empty;
        if (lines.Count == 0)
        {
            return false;
        }

        int FindMinBeginLineNumber, FindMaxBeginLineNumber, findMinBeginIndex, findMaxBeginIndex;

        var endSearchAt = beginIndex - 1;
        const int LinesToSearch = 5;

        while (endSearchAt < lines.Count - 1)
        {
            endSearchAt++;

            // Only this anchor search may cross form feeds; the searches around it stop at one.
            endSearchAt = FindLineNumber(lines, endSearchAt, lines.Count - 1, 10, true);
            if (endSearchAt < 0)
            {
                return false;
            }

            FindMinBeginLineNumber = FindMaxBeginLineNumber = 10;
            findMinBeginIndex = findMaxBeginIndex = endSearchAt;

            //first find a proper line 1 or 2.
            //iterate up to LinesToSearch before and after the current index we're searching for on this page
            //if we cross a page break, this is illegit -- go back to outer loop, find another line1 candidate and start over

            for (int maybeLine1 = 9; maybeLine1 >= 1; maybeLine1--)
            {
                int beforeEnd = findMinBeginIndex - 1;
                int maxUpperBound = Math.Max(0, findMinBeginIndex - LinesToSearch - 1);

                int foundIndex = FindLineNumber(lines, beforeEnd, maxUpperBound, maybeLine1);

                if (foundIndex >= 0) //valid, we've found a 1 or 2
                {
                    FindMinBeginLineNumber = maybeLine1;
                    findMinBeginIndex = foundIndex;
                }
            }

            //and find the max
            for (int maybeLine25 = 11; maybeLine25 < 30; maybeLine25++)
            {
                int afterStart = findMaxBeginIndex + 1;
                var maxLowerBound = Math.Min(lines.Count - 1, findMaxBeginIndex + LinesToSearch + 1);

                int foundIndex = FindLineNumber(lines, afterStart, maxLowerBound, maybeLine25);
                if (foundIndex >= 0) //valid, we've found a max
                {
                    FindMaxBeginLineNumber = maybeLine25;
                    findMaxBeginIndex = foundIndex;
                }
            }

            if (FindMinBeginLineNumber <= 5 && FindMaxBeginLineNumber >= 15) //found a page -- figure out where it ends
            {
                var min = FindMinBeginLineNumber;

                // Numbers are carried forward on the caller's lines: a line numbered the current
                // value or the next advances it, and anything else (unnumbered text, stray or
                // out-of-order numbers) takes the current value. Lines "1", "2 text", "wrapped",
                // "3" get 1, 2, 2, 3.
                for (int i = findMinBeginIndex; i <= findMaxBeginIndex; i++)
                {
                    var line = lines[i];
                    if (line.TryGetLineRegexLineNumber(out var lineNo))
                    {
                        if (lineNo == min || lineNo == min + 1)
                        {
                            min = lineNo;
                        }
                    }

                    //map by line number, since pages do not necessarily start with 1 and end with 25
                    line.TranscriptLineNumber = min;
                }

                pageIndexRange = new RangeI(findMinBeginIndex, findMaxBeginIndex);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the first line from beginIndex to endIndex, both inclusive and walked
    /// in either direction, whose LineRegex line number equals lineNumber, or -1. Unless crossing
    /// is allowed, the walk stops after a line containing a form feed, which is itself still
    /// checked.
    /// </summary>
    private static int FindLineNumber(IReadOnlyArray<TranscriptTextLine> lines, int beginIndex, int endIndex,
        int lineNumber, bool allowCrossingPageBreaks = false)
    {
        // Clamping keeps the exclusive stop one step past a valid index, so walking back to 0
        // stops at -1.
        beginIndex = beginIndex.Constrain(0, lines.Count - 1);
        endIndex = endIndex.Constrain(0, lines.Count - 1);

        int endExc = beginIndex <= endIndex
            ? endIndex + 1
            : endIndex - 1; //must constrain inputs for this to work
        int step = beginIndex <= endIndex ? 1 : -1;

        for (var n = beginIndex; n != endExc; n += step)
        {
            var line = lines[n];

            if (line.TryGetLineRegexLineNumber(out var lineNo))
            {
                if (lineNo == lineNumber)
                {
                    return n;
                }
            }

            if (line.Text.Contains('\f') && !allowCrossingPageBreaks)
            {
                break;
            }
        }

        return -1;
    }
}

public class TranscriptTextLine : TextLine
{
    /// <summary>
    /// Holds the LineRegex match of Text from the first lookup; it is not refreshed if Text changes
    /// later.
    /// </summary>
    private Match _lineRegexMatch;

    public TimeSpan? TranscriptVideoTime { get; set; }

    public int TranscriptPageNumber { get; set; }

    public int TranscriptLineNumber { get; set; }

    /// <summary>
    /// Requires both numbers to be positive; page 0 marks lines outside any detected page.
    /// </summary>
    public bool HasTranscriptPageLine { get => TranscriptPageNumber > 0 && TranscriptLineNumber > 0; }

    public bool IsIntentionallyLeftBlank { get; set; }

    public override string ToString()
    {
        return $"{{{TranscriptPageNumber}:{TranscriptLineNumber:D2} {Text}}}";
    }

    public Match GetLineRegexMatch()
    {
        return _lineRegexMatch ??= TranscriptsTextImportLegacy.LineRegex.Match(Text);
    }

    public bool TryGetLineRegexLineNumber(out int lineNumber)
    {
        lineNumber = 0;
        var match = GetLineRegexMatch();
        if (!match.Success)
        {
            return false;
        }

        // The line group is always filled on a match, so this fails only when the number does not
        // fit in an int.
        return int.TryParse(match.Groups["line"].Value, out lineNumber);
    }

    public bool TryGetLineRegexPageNumber(out int pageNumber)
    {
        pageNumber = 0;
        var match = GetLineRegexMatch();
        if (!match.Success)
        {
            return false;
        }

        // Fails when the line has no "page:" part, since the page group is then empty.
        return int.TryParse(match.Groups["page"].Value, out pageNumber);
    }

    public bool TryGetLineRegexText(out string text, out string prefix)
    {
        text = string.Empty;
        prefix = string.Empty;
        var match = GetLineRegexMatch();
        if (!match.Success)
        {
            // Lines LineRegex cannot parse but that already have a page and line number, such as
            // reflowed text, keep their whole cleaned text with no prefix.
            if (HasTranscriptPageLine)
            {
                text = CleanText(Text);
                prefix = string.Empty;
                return true;
            }

            return false;
        }

        text = CleanText(match.Groups["text"].Value);
        // Prefix is "Q", "A" or empty.
        prefix = match.Groups["prefix"].Value;

        return true;
    }

    private static string CleanText(string text)
    {
        return TranscriptsTextImportLegacy.TooManySpacesAfterPunctuation.Replace(text, "${punc}  ");
    }
}
