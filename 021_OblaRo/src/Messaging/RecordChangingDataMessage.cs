/*
 * Synchronous message carrying the record that is about to change.
 */
namespace OblaRo.Messaging;

public class RecordChangingDataMessage : Message
{
    public RecordChangingDataMessage(IRecord value)
    {
        Record = value;
    }

    public IRecord Record { get; }
}
