/*
 * A segment's key, relative path and duration, comparable against other summaries for ordering.
 */
using System;

namespace OblaRo.Models
{
    public interface ISegmentSummary : IComparable<ISegmentSummary>
    {
        MediaDatabaseKey Key { get; }
        string RelativePath { get; }
        TimeSpan Duration { get; }
    }
}
