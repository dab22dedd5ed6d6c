/*
 * Name membership filter for IMediaRecord; Clone copies Values into a new array, and validity
 * covers every type in MediaRecord.AllTypes.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaNameInFilter : NameInFilter<IMediaRecord>
{
    public MediaNameInFilter(params string[] values)
        : base(values)
    {
    }

    public override IRecordFilter Clone()
    {
        return new MediaNameInFilter(Values.ToArray());
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.AllTypes);
    }
}
