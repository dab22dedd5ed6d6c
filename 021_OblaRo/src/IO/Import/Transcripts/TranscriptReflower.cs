/*
 * Lays reflow inputs out as numbered transcript lines. Each input's text loses a leading Q or A
 * marker, is word-wrapped and is placed line by line onto pages of a fixed length, and the final
 * page is padded with blanks. Wrap and its helper FindBreak do the wrapping lazily and supply the
 * chunks that Reflow numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Lays dialogue out onto numbered transcript pages.
    /// </summary>
    public static class TranscriptReflower
    {
        /// <summary>
        /// Gets the default maximum line length used to wrap transcript lines.
        /// </summary>
        public const int DefaultMaxLineLength = 60;

        /// <summary>
        /// Reflows a collection of <see cref="TranscriptReflowInput">inputs</see> into a single collection of <see cref="TranscriptParsedLine">transcript lines</see>.
        /// </summary>
        public static List<TranscriptParsedLine> Reflow(IReadOnlyList<TranscriptReflowInput> inputs, int linesPerPage, int maxLineLength)
        {
            // The limits are clamped so that a page holds at least one line and wrapping never
            // drops below 20 characters.
            linesPerPage = Math.Max(1, linesPerPage);
            maxLineLength = Math.Max(20, maxLineLength);

            var parsedLines = new List<TranscriptParsedLine>();

            int transcriptPage = 0;
            int transcriptLine = 0;

            foreach (var input in inputs)
            {
                string text = input.Text.Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                var prefix = string.Empty;
                // Only the first wrapped chunk of an input keeps the Q or A prefix, while every
                // chunk shares the input's video time and source index; inputs that are empty
                // after trimming produce no lines.
                var prefixMatch = Regex.Match(text, @"^(?<prefix>Q|A)(\.|\s)\s+");
                if (prefixMatch.Success)
                {
                    prefix = prefixMatch.Groups["prefix"].Value;
                    text = text.Substring(prefixMatch.Length);
                }

                bool isFirstLine = true;
                foreach (var chunk in Wrap(text, maxLineLength))
                {
                    transcriptLine++;
                    if (transcriptLine > linesPerPage)
                    {
                        transcriptLine = 1;
                    }

                    if (transcriptLine == 1)
                    {
                        transcriptPage++;
                    }

                    parsedLines.Add(new TranscriptParsedLine
                    {
                        Page = transcriptPage,
                        Line = transcriptLine,
                        Prefix = isFirstLine ? prefix : string.Empty,
                        Text = chunk,
                        VideoTime = input.VideoTime,
                        SourceIndex = input.SourceIndex,
                    });

                    isFirstLine = false;
                }
            }

            // If any line was written, the last page is filled up to linesPerPage with empty lines
            // that reuse the last line's video time.
            if (transcriptPage > 0)
            {
                var lastTimestamp = parsedLines[parsedLines.Count - 1].VideoTime;
                while (transcriptLine < linesPerPage)
                {
                    transcriptLine++;
                    parsedLines.Add(new TranscriptParsedLine
                    {
                        Page = transcriptPage,
                        Line = transcriptLine,
                        Text = string.Empty,
                        VideoTime = lastTimestamp,
                    });
                }
            }

            return parsedLines;
        }

        /// <summary>
        /// Wraps lines at a word boundary into a collection of strings with a maximum line length.
        /// </summary>
        public static IEnumerable<string> Wrap(string text, int maxLength)
        {
            text = text.Trim();
            while (text.Length > maxLength)
            {
                // Breaks after the last whitespace before maxLength, or cuts hard at maxLength
                // when there is none; each piece is trimmed, so "hello world" at 8 yields "hello",
                // then "world".
                int breakIndex = FindBreak(text, maxLength);
                if (breakIndex <= 0)
                {
                    breakIndex = maxLength;
                }

                yield return text.Substring(0, breakIndex).Trim();
                text = text.Substring(breakIndex).Trim();
            }

            if (text.Length > 0)
            {
                yield return text;
            }
        }

        private static int FindBreak(string t, int maxLength)
        {
            // Scans backwards from maxLength - 1 and returns the position just past the
            // whitespace; index 0 is never tested, and -1 means no break was found.
            for (int i = maxLength - 1; i > 0; i--)
            {
                if (char.IsWhiteSpace(t[i]))
                {
                    return i + 1;
                }
            }

            return -1;
        }
    }
}
