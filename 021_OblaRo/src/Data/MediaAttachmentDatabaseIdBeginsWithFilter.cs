/*
 * Prefix filter over SourceId, typed to IMediaRecord, that is valid only for sources of
 * MediaRecord.TypesWithAttachments.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaAttachmentDatabaseIdBeginsWithFilter(string value)
    : AttachmentDatabaseIdBeginsWithFilter<IMediaRecord>("SourceId", value)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new MediaAttachmentDatabaseIdBeginsWithFilter(Value);
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.TypesWithAttachments);
    }
}
