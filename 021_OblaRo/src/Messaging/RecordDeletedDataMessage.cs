/*
 * Data-free synchronous message signalling that a record was deleted.
 */
namespace OblaRo.Messaging;

public class RecordDeletedDataMessage : Message
{
    public RecordDeletedDataMessage()
    {
    }
}
