/*
 * Records-inserted message for root records that are both case records and parent records.
 */
namespace OblaRo.Messaging;

public class RootRecordsInsertedMessage<T> : RecordsInsertedMessage<T> where T : ICaseRecord, IParentRecord, IRecord
{
    public RootRecordsInsertedMessage(IReadOnlyArray<T> value) : base(value)
    {
    }
}
