/*
 * Describes one segment by database key, relative path and duration; summaries sort by key, and
 * any summary sorts after null.
 */
using System;
using OblaRo.Media;

#nullable enable

namespace OblaRo.Models
{
    public class SegmentSummary : ISegmentSummary
    {
        public MediaDatabaseKey Key { get; set; }
        public string? RelativePath { get; set; }
        public TimeSpan Duration { get; set; }

        public int CompareTo(ISegmentSummary? other)
        {
            return other is null ? 1 : Key.CompareTo(other.Key);
        }
    }
}
