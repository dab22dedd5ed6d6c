using System.Text.RegularExpressions;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
///     Sanitizes a loaded transcript before structural interpretation: replaces the form-feed
///     (page-break) control character with a space and captures the burned-in media timecode into
///     <see cref="TranscriptSourceLine.VideoTime"/> for the media-sync feature.
///
///     Deliberately conservative. A lone timecode is never stripped on its own. Timecodes are
///     removed only once they are prevalent across the transcript and sit in a common column.
///
///     After timecode stripping, an AM/PM marker is removed only if it immediately follows the
///     removed timecode span.
/// </summary>
public static class TranscriptCleaner
{
    /// <summary>
    ///     The minimum fraction of text lines that must carry a timecode before the transcript's
    ///     timecodes are treated as burned in.
    /// </summary>
    private const double TimecodePrevalenceThreshold = 0.1;

    /// <summary>
    ///     Column tolerance, in characters, used when grouping line-initial timecodes.
    /// </summary>
    private const int ColumnTolerance = 4;

    /// <summary>
    ///     Clean the transcript document.
    /// </summary>
    /// <param name="doc">THe document to be cleaned.</param>
    public static void Clean(TranscriptSourceDocument doc)
    {
        foreach (TranscriptSourceLine line in doc.Lines)
        {
            // Page breaks become spaces, never empty strings.
            line.Text = line.RawText.Replace('\f', ' ');
        }

        // Runs on Text after the form-feed swap. Each swap replaces one character with one, so
        // timecode indices match the final columns.
        CaptureTimecodes(doc.Lines);
    }

    /// <summary>
    ///     Identifies and strips the burned-in media timecode, once prevalence and the column of the
    ///     timecodes establish that the transcript carries them.
    /// </summary>
    /// <param name="lines">
    ///     The source lines for the transcript file.
    /// </param>
    /// <remarks>
    ///     The synchronizer timecode is tried first; the short leading timecode is the fallback.
    ///     Only synchronizer timecodes that <see cref="LooksLikeVideoTime"/> confirms are parsed into
    ///     <see cref="TranscriptSourceLine.VideoTime"/>; the others are stripped only.
    /// </remarks>
    private static void CaptureTimecodes(IReadOnlyList<TranscriptSourceLine> lines)
    {
        // Only evaluate lines that could possibly hold a timecode.
        List<TranscriptSourceLine> textLines = lines.Where(l => !l.IsEmpty).ToList();

        // A document with no text lines has no timecode to find.
        if (textLines.Count == 0)
        {
            return;
        }

        bool synchronizerTimecode = true;
        // The pattern that matched is recorded, because only synchronizer timecodes are ever
        // parsed into video times.
        List<(TranscriptSourceLine Line, Match Match)> syncMatches = FindTimecodeMatches(textLines, TranscriptPatterns.SyncTimecode);

        // The synchronizer code comes first; the short matcher is the fallback.
        if (!IsPrevalent(syncMatches.Count, textLines.Count))
        {
            synchronizerTimecode = false;

            syncMatches = FindTimecodeMatches(textLines, TranscriptPatterns.ShortLeadingTimecode);

            // Neither pattern is prevalent, so the transcript is left untouched.
            if (!IsPrevalent(syncMatches.Count, textLines.Count))
            {
                return;
            }
        }

        // Determine the dominant column
        double dominantColumn = syncMatches
            .GroupBy(m => m.Match.Groups["timecode"].Index / 5) // Bucket by columns of 5 chars
            .OrderByDescending(g => g.Count()) // Find the most populated column
            .First()
            .Average(m => m.Match.Groups["timecode"].Index); // Average the precise columns within that bucket

        // Filter down to only those timecodes that are within a small margin of the dominant
        List<(TranscriptSourceLine Line, Match Match)> uniformSyncMatches = syncMatches
            .Where(m => Math.Abs(m.Match.Groups["timecode"].Index - dominantColumn) <= 2* ColumnTolerance)
            .ToList();

        // Enough of the lines must be uniform.
        if (!IsPrevalent(uniformSyncMatches.Count, textLines.Count))
        {
            // Timecodes scattered across columns are kept as text. Only a shared column marks them
            // as burned in.
            return;
        }

        // Only synchronizer timecodes that run like a media clock are captured as video times.
        bool parseTime = synchronizerTimecode && LooksLikeVideoTime(uniformSyncMatches);

        foreach ((TranscriptSourceLine line, Match match) in uniformSyncMatches)
        {
            string timecode = match.Groups["timecode"].Value;

            // A timecode that fails to parse leaves VideoTime unset but is still stripped below.
            if (parseTime && TryParseTimecode(timecode, out TimeSpan time))
            {
                line.VideoTime = time;
            }

            int start = match.Groups["timecode"].Index;
            int length = timecode.Length;

            // Text from the end of the timecode, checked for a trailing AM/PM marker.
            string trailing = line.Text[(start + length)..];
            Match ampmMatch = TranscriptPatterns.AmPmMarker.Match(trailing);

            // If an a.m./p.m. designation immediately trails the timecode, strip it as well.
            if (ampmMatch.Success)
            {
                // The padding below then also covers the marker's span.
                length += ampmMatch.Length;
            }

            // Whitespace is substituted to preserve column alignment.
            line.Text = line.Text[..start] + new string(' ', length) + line.Text[(start + length)..];
        }
    }

    /// <summary>
    ///     Determines whether a candidate count is large enough to be considered typical for the
    ///     transcript based on line count.
    /// </summary>
    /// <param name="matchedCount">How many lines of the transript matched.</param>
    /// <param name="lineCount">How many total lines for the transcript.</param>
    /// <returns>True when the count is prevalent.</returns>
    private static bool IsPrevalent(int matchedCount, int lineCount)
    {
        // The threshold is a tenth of the text lines, but never fewer than five matches. For
        // example, 30 lines need 5, 200 lines need 20, and 3 lines can never qualify.
        return matchedCount >= Math.Max(5, (int)(lineCount * TimecodePrevalenceThreshold));
    }


    /// <summary>
    ///     Find lines in the source file that match timecodes.
    /// </summary>
    /// <param name="lines">The source lines to examine.</param>
    /// <param name="regex">The expression to match.</param>
    /// <returns>A list of the matches.</returns>
    private static List<(TranscriptSourceLine Line, Match Match)> FindTimecodeMatches(IReadOnlyList<TranscriptSourceLine> lines, Regex regex)
    {
        List<(TranscriptSourceLine Line, Match Match)> results = [];

        foreach (TranscriptSourceLine l in lines)
        {
            // Only the first match on each line is kept.
            Match m = regex.Match(l.Text);

            if (m.Success)
            {
                results.Add((l, m));    
            }
        }

        return results;
    }


    /// <summary>
    ///     Determines whether the captured timecodes form a media clock: no time carries an AM/PM
    ///     marker, the first starts early, the times span a real interval and they mostly ascend.
    /// </summary>
    /// <param name="matches">The matched lines and their timecodes.</param>
    private static bool LooksLikeVideoTime(List<(TranscriptSourceLine Line, Match Match)> matches)
    {
        List<TimeSpan> times = [];

        foreach ((TranscriptSourceLine line, Match match) in matches)
        {
            // Any AM/PM marker after any timecode shows wall-clock time, and the whole set is
            // rejected.
            string trailing = line.Text[(match.Groups["timecode"].Index + match.Groups["timecode"].Length)..];

            if (TranscriptPatterns.AmPmMarker.IsMatch(trailing))
            {
                return false;
            }

            // Unparseable timecodes are left out of the order and span tests.
            if (TryParseTimecode(match.Groups["timecode"].Value, out TimeSpan time))
            {
                times.Add(time);
            }
        }

        // Two is the smallest count that can be tested for order.
        if (times.Count < 2)
        {
            return false;
        }

        // A media clock starts near zero; a first time of six hours or more is a time of day.
        if (times[0] >= TimeSpan.FromHours(6))
        {
            return false;
        }

        // The times must span at least one second per time; a value that barely moves is no clock.
        if (times.Max() - times.Min() < TimeSpan.FromSeconds(times.Count))
        {
            return false;
        }

        // At least nine in ten must ascend, tolerating a misread or a hand-edited line.
        int ascending = 0;

        for (int i = 1; i < times.Count; i++)
        {
            if (times[i] >= times[i - 1])
            {
                ascending++;
            }
        }

        // For example, 50 times give 49 steps, and 0.9 × 49 = 44.1, so at least 45 steps must be
        // non-descending. The span test above needs those 50 times to cover at least 50 seconds.
        return ascending >= (times.Count - 1) * 0.9;
    }


    /// <summary>
    ///     Parse the timecode into a timspan object.
    /// </summary>
    /// <param name="value">The string value of the timecode.</param>
    /// <param name="time">The output time.</param>
    /// <returns>True when parsed.</returns>
    public static bool TryParseTimecode(string value, out TimeSpan time)
    {
        // Zero is the output whenever false is returned.
        time = TimeSpan.Zero;

        // Handles comma-separated milliseconds often found in subtitle formats (e.g. 00:01:23,456)
        string[] segments = value.Replace(',', '.').Split(':');

        try
        {
            // Any other segment count returns false, including one segment for text with no colon.
            switch (segments.Length)
            {
                case 2: // MM:SS
                {
                    // For example, "12:30" gives 12 min 30 s, and "00:01:23,456" gives 83.456 s.
                    int minutes = int.Parse(segments[0]);
                    double seconds = double.Parse(segments[1], System.Globalization.CultureInfo.InvariantCulture);

                    time = TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
                    return true;
                }
                case 3: // HH:MM:SS
                    {
                        int hours = int.Parse(segments[0]);
                        int minutes = int.Parse(segments[1]);
                        double seconds = double.Parse(segments[2], System.Globalization.CultureInfo.InvariantCulture);

                        time = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
                        return true;
                    }
                // The frame field is dropped, so the time resolves only to whole seconds.
                case 4: // HH:MM:SS:FF
                    {
                        int hours = int.Parse(segments[0]);
                        int minutes = int.Parse(segments[1]);
                        int seconds = int.Parse(segments[2]);

                        time = TimeSpan.FromHours(hours)
                             + TimeSpan.FromMinutes(minutes)
                             + TimeSpan.FromSeconds(seconds);

                        return true;
                    }
            }
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }

        return false;
    }
}
