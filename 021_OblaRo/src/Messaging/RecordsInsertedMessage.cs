/*
 * Async base carrying newly inserted records of type T, for handlers to process.
 */
namespace OblaRo.Messaging;

public class RecordsInsertedMessage<T> : AsyncMessage where T : IRecord
{
    public RecordsInsertedMessage(IReadOnlyArray<T> value)
    {
        Records = value;
    }

    public IReadOnlyArray<T> Records { get; }
}
