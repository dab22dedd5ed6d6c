/*
 * Builds a TranscriptSourceDocument from an IWordDocument by collecting its paragraphs as lines
 * and its tables as rows of cell strings, and marks the result as coming from Word. Paragraph text
 * is split into separate lines, and any line that holds a form feed is passed to
 * TextTranscriptSourceReader.ToSourceLines so that page breaks are handled the same way as in
 * plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Lifts lines and tables out of a Word document.
    /// </summary>
    public static class WordTranscriptSourceReader
    {
        /// <summary>
        /// Reads the source Word document and converts its contents into a <see cref="TranscriptSourceDocument" />.
        /// </summary>
        /// <param name="doc">The source <see cref="IWordDocument">word document</see> to read.</param>
        /// <param name="path">The source path of the Word document.</param>
        /// <param name="status">The <see cref="IExecutionStatus" /> used to coordinate cancellation and progress reporting.</param>
        public static TranscriptSourceDocument Read(IWordDocument doc, string path, IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            var lines = GetLines(doc, status);
            var tables = GetTables(doc, status);

            return new TranscriptSourceDocument
            {
                Path = path,
                Lines = lines,
                Tables = tables,
                IsFromWordDocument = true,
            };
        }

        private static List<TranscriptSourceLine> GetLines(IWordDocument doc, IExecutionStatus status)
        {
            var lines = new List<TranscriptSourceLine>();

            foreach (var paragraph in doc.GetParagraphs(status))
            {
                AddParagraphLines(lines, paragraph.Text);
            }

            return lines;
        }

        private static List<TranscriptSourceTable> GetTables(IWordDocument doc, IExecutionStatus status)
        {
            var tables = new List<TranscriptSourceTable>();
            foreach (var table in doc.GetTables(status))
            {
                var rows = new List<TranscriptSourceTableRow>();
                // A null Rows collection counts as empty; each paragraph in a row becomes one
                // trimmed cell, and null text becomes an empty string.
                foreach (var row in table.Rows ?? ReadOnlyArray<IWordDocumentTableRow>.Empty)
                {
                    rows.Add(new TranscriptSourceTableRow
                    {
                        Cells = [.. row.Paragraphs.Select(p => p.Text?.Trim() ?? string.Empty)],
                    });
                }

                // Tables that yield no rows are dropped.
                if (rows.Count > 0)
                {
                    tables.Add(new TranscriptSourceTable { Rows = rows });
                }
            }

            return tables;
        }

        private static void AddParagraphLines(List<TranscriptSourceLine> lines, string? paragraphText)
        {
            // Null paragraph text adds nothing, while empty text still adds one empty line.
            if (paragraphText is null)
            {
                return;
            }

            // CRLF is folded to LF first so it is not split twice; a lone CR or LF also splits,
            // and empty pieces are kept, so "a\r\n\rb" gives a, an empty line, b.
            var rawLines = paragraphText.Replace("\r\n", "\n").Split(['\n', '\r']);
            foreach (var rawLine in rawLines)
            {
                if (rawLine.Contains('\f'))
                {
                    var expanded = TextTranscriptSourceReader.ToSourceLines([rawLine]);
                    foreach (var line in expanded)
                    {
                        // ToSourceLines numbers from 0, so each expanded line is renumbered to
                        // continue this document's running count.
                        line.Index = lines.Count;
                        lines.Add(line);
                    }
                }
                else
                {
                    lines.Add(new TranscriptSourceLine
                    {
                        Index = lines.Count,
                        RawText = rawLine,
                        Text = rawLine,
                    });
                }
            }
        }
    }
}
