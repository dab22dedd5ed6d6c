/*
 * Exact name filter for IMediaRecord that passes true to its base and is valid for any source type
 * in MediaRecord.AllTypes.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameFilter(string value) : NameFilter<IMediaRecord>(value, true)
{
    public override IRecordFilter Clone()
    {
        return new MediaNameFilter(Value);
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.AllTypes);
    }
}
