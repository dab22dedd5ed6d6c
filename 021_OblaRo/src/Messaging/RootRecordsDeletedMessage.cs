/*
 * Records-deleted message narrowed to root records, keyed by integer primary keys.
 */
namespace OblaRo.Messaging;

public class RootRecordsDeletedMessage : RecordsDeletedMessage
{
    public RootRecordsDeletedMessage(IReadOnlyArray<int> keys) : base(keys)
    {
    }
}
