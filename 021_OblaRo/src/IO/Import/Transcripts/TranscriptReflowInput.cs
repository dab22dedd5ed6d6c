using System;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// One unit of text to reflow: a dialogue line or a block of other text.
    /// </summary>
    public class TranscriptReflowInput
    {
        /// <summary>
        /// Gets or sets the video time stamp of the transcript reflow input.
        /// </summary>
        public TimeSpan? VideoTime { get; set; }

        /// <summary>
        /// Gets or sets the text of the transcript reflow input.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the source index of the input text line.
        /// </summary>
        public int SourceIndex { get; set; } = -1;

        /// <inheritdoc/>
        public override string ToString()
        {
            // The braces keep empty or whitespace-only text visible. VideoTime and SourceIndex are
            // not shown.
            return "{" + Text + "}";
        }
    }
}
