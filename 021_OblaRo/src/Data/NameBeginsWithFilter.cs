/*
 * Base for filters that test a TRecord's Name, under the field name "Name", against a prefix.
 * Other record types yield false.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Data;

public abstract class NameBeginsWithFilter<TRecord> : StringBeginsWithRecordFilter
    where TRecord : ICaseRecord
{
    protected NameBeginsWithFilter(string value) : base("Name", value)
    {
    }

    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is TRecord castRecord)
        {
            // A null name becomes empty, so the record still returns true.
            recordValue = castRecord.Name ?? String.Empty;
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
