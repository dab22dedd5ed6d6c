/*
 * Reads a plain-text transcript file into a TranscriptSourceDocument by picking an encoding and
 * then splitting every line on form feeds, so page breaks become entries of their own. Read
 * handles the file, and ToSourceLines does the splitting; the Word reader also calls ToSourceLines
 * for paragraph lines that contain a form feed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Lifts lines out of a plain-text transcript source.
    /// </summary>
    public static class TextTranscriptSourceReader
    {
        /// <summary>
        /// Reads text from the transcript source file and converts it into a <see cref="TranscriptSourceDocument" />.
        /// </summary>
        public static TranscriptSourceDocument Read(string path, IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();
            var encoding = TextEncodingHelper.DetectTextFileEncoding(path) ?? Globals.DefaultEncoding;
            var rawLines = File.ReadAllLines(path, encoding);

            // If any decoded line contains either of these two sequences, the detected encoding is
            // dropped and the whole file is read again as UTF-8.
            if (rawLines.Any(l => l.Contains("â€") || l.Contains("Â§")))
            {
                rawLines = File.ReadAllLines(path, Encoding.UTF8);
            }

            return new TranscriptSourceDocument { Path = path, Lines = ToSourceLines(rawLines) };
        }

        /// <summary>
        /// Converts raw text into a collection of <see cref="TranscriptSourceLine" /> values.
        /// </summary>
        public static IReadOnlyList<TranscriptSourceLine> ToSourceLines(IEnumerable<string> rawLines)
        {
            var lines = new List<TranscriptSourceLine>();

            foreach (var rawLine in rawLines)
            {
                // A line with no form feed passes through unchanged; Index is the running list
                // count, so indexes stay contiguous after a split adds extra entries.
                if (!rawLine.Contains('\u000c'))
                {
                    lines.Add(new TranscriptSourceLine { Index = lines.Count, RawText = rawLine, Text = rawLine });
                    continue;
                }

                var segments = rawLine.Split('\u000c');
                for (int i = 0; i < segments.Length; i++)
                {
                    // A PageBreak entry goes between segments and empty segments are dropped, so
                    // "ab\fcd" yields ab, PageBreak, cd, and a bare "\f" yields a single
                    // PageBreak.
                    if (i > 0)
                    {
                        lines.Add(new TranscriptSourceLine { Index = lines.Count, Kind = TranscriptSourceLineKind.PageBreak });
                    }

                    var text = segments[i];
                    if (text.Length > 0)
                    {
                        lines.Add(new TranscriptSourceLine { Index = lines.Count, RawText = text, Text = text });
                    }
                }
            }

            return lines;
        }
    }
}
