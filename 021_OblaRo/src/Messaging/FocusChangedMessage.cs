/*
 * Media bar message with no data, signalling that focus changed.
 */
namespace OblaRo.Messaging;

public class FocusChangedMessage : MediaBarMessage
{
    public FocusChangedMessage()
    {
    }
}
