using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// A line of text extracted from the source file.
    /// </summary>
    public class TranscriptSourceLine
    {
        /// <summary>
        /// Gets or sets the zero-based position in the source document.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the text of the source line, with any original leading whitespace.
        /// </summary>
        public string RawText { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the type of the transcript source line.
        /// </summary>
        public TranscriptSourceLineKind Kind { get; set; }

        /// <summary>
        /// Gets or sets the text of the source line.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the video time for the transcript source line.
        /// </summary>
        public TimeSpan? VideoTime { get; set; }

        /// <summary>
        /// Gets a value indicating whether the transcript line marks a page break.
        /// </summary>
        public bool IsPageBreak =>
            Kind == TranscriptSourceLineKind.PageBreak;

        /// <summary>
        /// Gets a value indicating whether the transcript line is empty.
        /// </summary>
        public bool IsEmpty => IsPageBreak || string.IsNullOrWhiteSpace(Text);

        /// <summary>
        /// Gets or sets a value indicating whether the transcript line is a header or footer.
        /// </summary>
        public bool IsHeaderOrFooter { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // A page break has no text, so it prints as a marker rather than empty braces that
            // would read as a blank line.
            return Kind == TranscriptSourceLineKind.PageBreak ? "{PageBreak}" : "{" + Text + "}";
        }
    }

    /// <summary>
    /// A single row of values extracted from a tabular section within a word document.
    /// </summary>
    public class TranscriptSourceTableRow
    {
        /// <summary>
        /// Gets or sets the cells of the transcript source table row.
        /// </summary>
        public IReadOnlyList<string> Cells { get; set; } = Array.Empty<string>();

        /// <inheritdoc/>
        public override string ToString()
        {
            // The " | " separator is for display only. Empty cells still show as adjacent
            // separators, so the column count stays visible.
            return "{" + string.Join(" | ", Cells) + "}";
        }
    }

    /// <summary>
    /// A table found in the source, such as the index at the front of a deposition.
    /// </summary>
    public class TranscriptSourceTable
    {
        /// <summary>
        /// Gets or sets the rows of the transcript source table.
        /// </summary>
        public IReadOnlyList<TranscriptSourceTableRow> Rows { get; set; } = Array.Empty<TranscriptSourceTableRow>();

        /// <inheritdoc/>
        public override string ToString()
        {
            // Only the row count is shown, and the doubled braces emit literal braces in the
            // interpolated string.
            return $@"{{Table, {Rows.Count} rows}}";
        }
    }

    /// <summary>
    /// The content lifted out of a transcript source document.
    /// </summary>
    public class TranscriptSourceDocument
    {
        /// <summary>
        /// Gets or sets the path of the source document.
        /// </summary>
        public string? Path { get; set; }

        /// <summary>
        /// Gets or sets the lines of the source document.
        /// </summary>
        public IReadOnlyList<TranscriptSourceLine> Lines { get; set; } = Array.Empty<TranscriptSourceLine>();

        /// <summary>
        /// Gets or sets the tables of the source document.
        /// </summary>
        public IReadOnlyList<TranscriptSourceTable> Tables { get; set; } = Array.Empty<TranscriptSourceTable>();

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TranscriptSourceDocument"/> came from a Word document.
        /// </summary>
        public bool IsFromWordDocument { get; set; } = false;
    }
}
