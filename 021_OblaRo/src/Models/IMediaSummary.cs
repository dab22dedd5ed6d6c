using OblaRo.Collections;
using OblaRo.Media;
using System;
using System.Collections.Generic;

namespace OblaRo.Models
{
    // A summary of a media's records and underlying file (e.g., highlighted, held, misplaced, designated, linked, etc.)
    public interface IMediaSummary
    {
        IReadOnlyArray<ISegmentSummary> Segments { get; }

        IReadOnlyArray<IDesignationSummary> Designations { get; }

        IReadOnlyArray<MediaDatabaseKey> LinkedMedia { get; }

        TimeSpan TotalDuration { get; }

        /// <summary>
        /// Keyed by MediaType; a type with no records may have no key at all.
        /// </summary>
        IReadOnlyDictionary<MediaType, int> Counts { get; }
    }
}
