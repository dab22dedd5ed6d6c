/*
 * Data-free message signalling that a case record's descendants changed.
 */
namespace OblaRo.Messaging;

public class CaseRecordDescendantsChangedDataMessage : Message
{
    public CaseRecordDescendantsChangedDataMessage()
    {
    }
}
