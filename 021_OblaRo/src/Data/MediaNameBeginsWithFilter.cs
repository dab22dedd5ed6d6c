/*
 * Name prefix filter typed to IMediaRecord, valid for a source of any type listed in
 * MediaRecord.AllTypes.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameBeginsWithFilter(string value) : NameBeginsWithFilter<IMediaRecord>(value)
{
    public override IRecordFilter Clone()
    {
        return new MediaNameBeginsWithFilter(Value);
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.AllTypes);
    }
}
