/*
 * Holds one highlighter's designation count and duration, and sorts summaries by highlighter id,
 * with a null summary sorting first.
 */
using System;
using OblaRo.Media;

#nullable enable

namespace OblaRo.Models
{
    public class DesignationSummary : IDesignationSummary
    {
        public int HighlighterId { get; set; }
        public int DesignationCount { get; set; }
        public TimeSpan Duration { get; set; }

        public int CompareTo(IDesignationSummary? other)
        {
            return HighlighterId.CompareTo(other?.HighlighterId);
        }
    }
}
