/*
 * Async base for presentation messages, whose handlers reply with tasks.
 */
namespace OblaRo.Messaging;

public class PresentationMessage : AsyncMessage
{
    public PresentationMessage()
    {
    }
}
