/*
 * Carries the keys of case-record children whose associated data was deleted. The single-key
 * constructor wraps its key into a list.
 */
namespace OblaRo.Messaging;

public class CaseRecordChildAssociatedDeletedDataMessage : Message
{
    public CaseRecordChildAssociatedDeletedDataMessage(RecordKey childKey) : this(childKey.AsReadOnlyArrayOf())
    {
    }

    public CaseRecordChildAssociatedDeletedDataMessage(IReadOnlyArray<RecordKey> childKeys)
    {
        ChildKeys = childKeys;
    }

    public IReadOnlyArray<RecordKey> ChildKeys { get; }
}
