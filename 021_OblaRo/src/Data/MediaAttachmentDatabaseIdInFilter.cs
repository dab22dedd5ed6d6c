/*
 * Membership filter over SourceId, typed to IMediaRecord, that accepts its values as DatabaseId or
 * string arrays and is valid only for sources of MediaRecord.TypesWithAttachments.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaAttachmentDatabaseIdInFilter : AttachmentDatabaseIdInFilter<IMediaRecord>
{
    public MediaAttachmentDatabaseIdInFilter(params DatabaseId[] matchValues)
        : base("SourceId", matchValues)
    {
    }

    public MediaAttachmentDatabaseIdInFilter(params string[] matchValues)
        : base("SourceId", matchValues)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        // The clone is built from a new array of the current Values.
        return new MediaAttachmentDatabaseIdInFilter(Values.ToArray());
    }
	
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.TypesWithAttachments);
    }
}
