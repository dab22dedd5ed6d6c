using System;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Exception thrown when a parsed transcript line number is invalid.
    /// </summary>
    public class TranscriptLineNumberException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TranscriptLineNumberException"/> class.
        /// </summary>
        public TranscriptLineNumberException(int page, int line)
            : base($@"Line number {line} on page {page} is outside the valid range " +
                   @"(1-99).")
        {
            // Page and Line keep the rejected values as given. TranscriptParseRepair.Validate also
            // throws this when the page is below 1.
            Page = page;
            Line = line;
        }

        /// <summary>
        /// Gets the transcript page number.
        /// </summary>
        public int Page { get; }

        /// <summary>
        /// Gets the transcript line number.
        /// </summary>
        public int Line { get; }
    }
}
