/*
 * Data-free presentation message about a change in playback state.
 */
namespace OblaRo.Messaging;

public class PresentationPlaybackStateChangedMessage : PresentationMessage
{
    public PresentationPlaybackStateChangedMessage()
    {
    }
}
