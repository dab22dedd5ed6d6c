using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using MediaTypeEnum = OblaRo.Media.MediaType;

namespace OblaRo.Data
{
    /// <summary>
    /// Keeps records whose media type is one of the given kinds, comparing the enum's integer
    /// values.
    /// </summary>
    public sealed class MediaTypeInFilter : IntegerInRecordFilter
    {
        public MediaTypeInFilter(params MediaTypeEnum[] mediaTypes)
            : base(nameof(IMediaRecord.MediaType), mediaTypes.Select(m => (int) m).ToArray(mediaTypes.Length)) { }

        /// <summary>
        /// Builds a new filter from the stored integers cast back to the enum.
        /// </summary>
        public override IRecordFilter Clone()
            => new MediaTypeInFilter(Values.Cast<MediaTypeEnum>().ToArray());

        /// <summary>
        /// Derives an L1 MediaTypeInFilter from the current filter by converting
        /// all values in the filter to their L1 equivalents.
        /// </summary>
        /// <param name="l1Filter">The L1 filter if conversion succeeds</param>
        /// <returns>True if any L1 types were found</returns>
        public bool TryGetL1MediaTypeFilter(out MediaTypeInFilter? l1Filter)
        {
            // Assigned first so the out value is null on every false return.
            l1Filter = null;

            if (Values.Count == 0)
                return false;

            // Types with no L1 equivalent map to 0 and are dropped. Duplicates are kept, so two
            // types sharing one L1 type give that value twice.
            var l1MediaTypes = Values.Cast<MediaTypeEnum>()
                .Select(m => m.GetL1MediaType())
                .Where(m => m != 0)
                .ToArray();

            // An empty derived filter is never returned; false means no value had an L1
            // equivalent.
            if (l1MediaTypes.Length == 0)
                return false;

            l1Filter = new MediaTypeInFilter(l1MediaTypes);
            return true;
        }
        
        /// <summary>
        /// Derives an L2 MediaTypeInFilter from the current filter by converting
        /// all values in the filter to their L2 equivalents.
        /// </summary>
        /// <param name="l2Filter">The L2 filter if conversion succeeds</param>
        /// <returns>True if any L2 types were found</returns>
        public bool TryGetL2MediaTypeFilter(out MediaTypeInFilter? l2Filter)
        {
            l2Filter = null;

            if (Values.Count == 0)
                return false;

            // Same rule as the L1 derivation: zero results are dropped and duplicates kept.
            var l2MediaTypes = Values.Cast<MediaTypeEnum>()
                .Select(m => m.GetL2MediaType())
                .Where(m => m != 0)
                .ToArray();

            if (l2MediaTypes.Length == 0)
                return false;

            l2Filter = new MediaTypeInFilter(l2MediaTypes);
            return true;
        }

        /// <summary>
        /// Derives an L3 MediaTypeInFilter from the current filter by converting
        /// all values in the filter to their L3 equivalents.
        /// </summary>
        /// <param name="l3Filter">The L3 filter if conversion succeeds</param>
        /// <returns>True if any L3 types were found</returns>
        public bool TryGetL3MediaTypeFilter(out MediaTypeInFilter? l3Filter)
        {
            l3Filter = null;

            if (Values.Count == 0)
                return false;

            // Same rule as the L1 derivation: zero results are dropped and duplicates kept.
            var l3MediaTypes = Values.Cast<MediaTypeEnum>()
                .Select(m => m.GetL3MediaType())
                .Where(m => m != 0)
                .ToArray();

            if (l3MediaTypes.Length == 0)
                return false;

            l3Filter = new MediaTypeInFilter(l3MediaTypes);
            return true;
        }

        /// <summary>
        /// Derives an L4 MediaTypeInFilter from the current filter by converting
        /// all values in the filter to their L4 equivalents.
        /// </summary>
        /// <param name="l4Filter">The L4 filter if conversion succeeds</param>
        /// <returns>True if any L4 types were found</returns>
        public bool TryGetL4MediaTypeFilter(out MediaTypeInFilter? l4Filter)
        {
            l4Filter = null;

            if (Values.Count == 0)
                return false;

            // Same rule as the L1 derivation: zero results are dropped and duplicates kept.
            var l4MediaTypes = Values.Cast<MediaTypeEnum>()
                .Select(m => m.GetL4MediaType())
                .Where(m => m != 0)
                .ToArray();

            if (l4MediaTypes.Length == 0)
                return false;

            l4Filter = new MediaTypeInFilter(l4MediaTypes);
            return true;
        }

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            // Non-media records give 0 with false, so the false, not the 0, marks a missing media
            // type.
            if (record is not IMediaRecord mediaRecord)
            {
                recordValue = 0;
                return false;
            }

            recordValue = (int) mediaRecord.MediaType;
            return true;
        }

        public override bool IsValidForSource(IRecordSource source)
            => source.IsSourceForAnyType(MediaRecord.AllTypes);
    }
}
