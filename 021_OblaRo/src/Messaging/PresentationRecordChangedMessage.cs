/*
 * Data-free presentation message signalling that the presented record changed.
 */
namespace OblaRo.Messaging;

public class PresentationRecordChangedMessage : PresentationMessage
{
    public PresentationRecordChangedMessage()
    {
    }
}
