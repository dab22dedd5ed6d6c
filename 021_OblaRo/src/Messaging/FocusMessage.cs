/*
 * Data-free async message; handlers can reply with tasks for the sender to await.
 */
namespace OblaRo.Messaging;

public class FocusMessage : AsyncMessage
{
    public FocusMessage()
    {
    }
}
