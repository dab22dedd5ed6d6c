/*
 * Async base class for messages addressed to the media bar.
 */
namespace OblaRo.Messaging;

public class MediaBarMessage : AsyncMessage
{
    public MediaBarMessage()
    {
    }
}
