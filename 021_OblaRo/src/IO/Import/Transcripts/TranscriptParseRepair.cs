/*
 * Renumbers a parsed transcript in one ordered pass so that pages run consecutively and lines run
 * 1, 2, 3 within each page. Apply changes the parsed line objects in place, folds repeated numbers
 * together, renumbers lines that are out of order, inserts blank lines into small gaps and records
 * a summary diagnostic. It ends by calling Validate, which throws TranscriptLineNumberException
 * for any page or line still outside 1 to TranscriptDocumentProfile.MaxLineNumber.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Structural repair engine for parsed transcript results.
    /// </summary>
    public static class TranscriptParseRepair
    {
        /// <summary>
        /// Repairs the structural grid integrity of a <see cref="TranscriptParseResult"/>.
        /// </summary>
        public static void Apply(TranscriptParseResult result, int detectedLinesPerPage)
        {
            var lines = result.Lines;
            if (lines.Count == 0)
            {
                return;
            }

            // A non-positive detected count falls back to the profile default; lpp limits how
            // large a gap can be filled with blank lines.
            int lpp = detectedLinesPerPage > 0 ? detectedLinesPerPage : TranscriptDocumentProfile.DefaultLinesPerPage;
            var cleaned = new List<TranscriptParsedLine>(lines.Count);

            int merged = 0, reassigned = 0, synthesized = 0;
            int sourcePage = 0, transcriptPage = 0;

            foreach (var line in lines)
            {
                var previous = cleaned.Count > 0 ? cleaned[cleaned.Count - 1] : null;
                if (previous == null)
                {
                    if (line.Page < 1) { line.Page = 1; reassigned++; }
                    if (line.Line < 1) { line.Line = 1; reassigned++; }
                    sourcePage = line.Page;
                    transcriptPage = line.Page;
                    cleaned.Add(line);
                    continue;
                }

                if (line.Page != sourcePage)
                {
                    // A change in parsed page always advances exactly one renumbered page, and a
                    // lower parsed page stays on the current one: parsed pages 3, 7, 5, 7 become
                    // 3, 4, 4, 5.
                    int newPage = line.Page > sourcePage ? transcriptPage + 1 : transcriptPage;
                    if (newPage != line.Page)
                    {
                        reassigned++;
                    }

                    sourcePage = line.Page;
                    transcriptPage = newPage;
                }

                line.Page = transcriptPage;

                if (line.Page == previous.Page)
                {
                    // A line with the same page and line number as the one before is folded into
                    // it and is not added itself.
                    if (line.Line == previous.Line)
                    {
                        Merge(into: previous, from: line);
                        merged++;
                        continue;
                    }

                    if (line.Line < previous.Line)
                    {
                        line.Line = previous.Line + 1;
                        reassigned++;
                    }
                    else if (line.Line > previous.Line + 1)
                    {
                        int gap = line.Line - previous.Line - 1;
                        if (gap <= lpp)
                        {
                            for (int i = previous.Line + 1; i < line.Line; i++)
                            {
                                cleaned.Add(new TranscriptParsedLine { Page = line.Page, Line = i });
                                synthesized++;
                            }
                        }
                        else
                        {
                            line.Line = previous.Line + 1;
                            reassigned++;
                        }
                    }
                }
                else
                {
                    if (line.Line != 1)
                    {
                        if (line.Line > 1 && line.Line - 1 <= lpp)
                        {
                            for (int i = 1; i < line.Line; i++)
                            {
                                cleaned.Add(new TranscriptParsedLine { Page = line.Page, Line = i });
                                synthesized++;
                            }
                        }
                        else
                        {
                            line.Line = 1;
                            reassigned++;
                        }
                    }
                }

                cleaned.Add(line);
            }

            result.Lines = cleaned;

            if (merged > 0 || reassigned > 0 || synthesized > 0)
            {
                result.Diagnostics.Add(
                    $"repair: {merged} duplicate line(s) concatenated, " +
                    $"{reassigned} number(s) reassigned, " +
                    $"{synthesized} blank line(s) inserted.");
            }

            // LinesPerPage is replaced only when no count was detected, taking the highest line
            // number left after repair.
            if (detectedLinesPerPage <= 0 && cleaned.Count > 0)
            {
                int observedLpp = 0;
                foreach (var line in cleaned)
                {
                    observedLpp = Math.Max(observedLpp, line.Line);
                }

                result.LinesPerPage = observedLpp;
            }

            Validate(result);
        }

        /// <summary>
        /// Validates line numbers on the page and throws an exception if invalid.
        /// </summary>
        public static void Validate(TranscriptParseResult result)
        {
            foreach (var line in result.Lines)
            {
                if (line.Page < 1 || line.Line < 1 || line.Line > TranscriptDocumentProfile.MaxLineNumber)
                {
                    throw new TranscriptLineNumberException(line.Page, line.Line);
                }
            }
        }

        private static void Merge(TranscriptParsedLine into, TranscriptParsedLine from)
        {
            // An empty target takes the source prefix and text as they are; otherwise non-empty
            // source text is appended after a space, written as prefix + ".  " + text when it has
            // a prefix, and the first non-null video time is kept.
            if (into.Text.Length == 0 && into.Prefix.Length == 0)
            {
                into.Prefix = from.Prefix;
                into.Text = from.Text;
            }
            else if (from.Text.Length > 0 || from.Prefix.Length > 0)
            {
                string sourceText = from.Prefix.Length > 0 ? from.Prefix + ".  " + from.Text : from.Text;
                into.Text = into.Text.Length > 0 ? into.Text + " " + sourceText : sourceText;
            }

            if (!into.VideoTime.HasValue)
            {
                into.VideoTime = from.VideoTime;
            }
        }
    }
}
