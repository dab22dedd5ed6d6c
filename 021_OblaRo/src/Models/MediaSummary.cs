/*
 * Carries aggregate media data as plain settable properties: optional segment, designation and
 * linked-media lists, optional per-type counts and a total duration.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Media;

#nullable enable

namespace OblaRo.Models
{
    public class MediaSummary : IMediaSummary
    {
        public IReadOnlyArray<ISegmentSummary>? Segments { get; set; }
        public IReadOnlyArray<IDesignationSummary>? Designations { get; set; }
        public IReadOnlyArray<MediaDatabaseKey>? LinkedMedia { get; set; }
        public TimeSpan TotalDuration { get; set; }

        public IReadOnlyDictionary<MediaType, int>? Counts { get; set; }
    }
}
