/*
 * Base for filters that match a record when the text form of its attachment database id begins
 * with a given value. An id passed in is turned into that same text form, and the filter is
 * offered only to sources that serve TRecord.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Data;

public abstract class AttachmentDatabaseIdBeginsWithFilter<TRecord> : StringBeginsWithRecordFilter
    where TRecord : ICaseRecord
{
    protected AttachmentDatabaseIdBeginsWithFilter(string attachmentDatabaseIdFieldName, DatabaseId value) :
        base(attachmentDatabaseIdFieldName, value.ToString())
    {
    }

    protected AttachmentDatabaseIdBeginsWithFilter(string attachmentDatabaseIdFieldName, string value) :
        base(attachmentDatabaseIdFieldName, value)
    {
    }

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        // Both type tests must pass, so a TRecord that carries no attachment yields false and an
        // empty value.
        if (record is TRecord castRecord && castRecord is IRecordWithAttachment recordWithAttachment)
        {
            recordValue = recordWithAttachment.AttachmentDatabaseId.ToString();
            return true;
        }
        recordValue = String.Empty;
        return false;
    }

    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(typeof(TRecord));
    }
}
