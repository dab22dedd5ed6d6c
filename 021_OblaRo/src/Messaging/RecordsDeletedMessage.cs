/*
 * Async base carrying the integer primary keys of deleted records; handlers may reply with tasks.
 */
namespace OblaRo.Messaging;

public class RecordsDeletedMessage : AsyncMessage
{
    public RecordsDeletedMessage(IReadOnlyArray<int> keys)
    {
        PrimaryKeys = keys;
    }

    public IReadOnlyArray<int> PrimaryKeys { get; }
}
