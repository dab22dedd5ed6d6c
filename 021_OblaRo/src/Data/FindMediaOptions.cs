/*
 * Holds the state of a media search: an optional range whose MaxCount caps results, a list of
 * exact matches that every constructor sets, and optional partial matches. MatchCount sums both
 * lists, and IsMaxReached and RemainingMatchCapacity compare that sum against MaxCount.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
    public class FindMediaOptions : IFindMediaOptions
    {
        public FindMediaOptions(IFindMediaOptions options)
        {
            Range                                 = options?.Range;
            // A null source still yields an empty exact-match list, so ExactMatches is never left
            // null.
            ExactMatches                          = options?.ExactMatches ?? new RecordList<IMediaRecord>();
            PartialMatches                        = options?.PartialMatches;
            IncludePartialBarcodeMatchesForChildMedia = options?.IncludePartialBarcodeMatchesForChildMedia ?? false;
        }
        
        /// <summary>
        /// Chains through the parameterless constructor so an empty exact-match list exists before
        /// the range is set.
        /// </summary>
        public FindMediaOptions(IRecordRange range) : this()
        {
            Range = range;
        }

        public FindMediaOptions() : this(new RecordList<IMediaRecord>())
        {
        }

        public FindMediaOptions(RecordList<IMediaRecord> exactMatches)
        {
            ExactMatches = exactMatches;
        }

        /// <summary>
        /// A missing or negative MaxCount means no cap; with MaxCount 5, three exact and two
        /// partial matches give true.
        /// </summary>
        public bool IsMaxReached => Range?.MaxCount is { } maxCount && maxCount >= 0 && MatchCount >= maxCount;

        /// <summary>
        /// A new instance on every access, so callers filling one result never share lists.
        /// </summary>
        public static IFindMediaOptions FirstResult
            => new FindMediaOptions { Range = RecordRange.First };

        public IRecordRange? Range { get; set; }
        public bool IncludePartialBarcodeMatchesForChildMedia { get; set; }

        public RecordList<IMediaRecord> ExactMatches { get; }
        public RecordList<IMediaRecord>? PartialMatches { get; set; }

        public int MatchCount => ExactMatches.Count + (PartialMatches?.Count ?? 0);
        /// <summary>
        /// With MaxCount 5 and 3 matches this is 2; with no cap it is int.MaxValue minus the count.
        /// </summary>
        public int RemainingMatchCapacity => (Range?.MaxCount is { } maxCount && maxCount >= 0 ? maxCount : int.MaxValue) - MatchCount;
    }
}
