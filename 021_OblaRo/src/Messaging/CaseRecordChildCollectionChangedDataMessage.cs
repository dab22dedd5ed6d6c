/*
 * Collection change data for a case record's children, tagged with the parent record's key.
 */
namespace OblaRo.Messaging;

public class CaseRecordChildCollectionChangedDataMessage : RecordCollectionChangeDataMessage
{
    public CaseRecordChildCollectionChangedDataMessage(RecordKey parentKey, IRecordCollectionChanges changes) : base(changes)
    {
        ParentKey = parentKey;
    }

    public RecordKey ParentKey { get; }
}
