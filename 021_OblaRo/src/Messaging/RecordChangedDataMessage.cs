/*
 * Data-free synchronous message signalling that a record changed.
 */
namespace OblaRo.Messaging;

public class RecordChangedDataMessage : Message
{
    public RecordChangedDataMessage()
    {
    }
}
