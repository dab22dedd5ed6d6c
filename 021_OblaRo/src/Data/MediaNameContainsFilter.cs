/*
 * Name substring filter for IMediaRecord that passes true as the base's second argument and
 * accepts sources of any MediaRecord.AllTypes type.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameContainsFilter(string value) : NameContainsFilter<IMediaRecord>(value, true)
{
    public override IRecordFilter Clone()
    {
        return new MediaNameContainsFilter(Value);
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.AllTypes);
    }
}
