/*
 * Presentation message that reports a mode switch with both the new and the previous mode, so
 * handlers can react to the transition.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Messaging;

public class PresentationModeChangedMessage : PresentationMessage
{
    public PresentationModeChangedMessage(PresentationMode current,
                                          PresentationMode previous)
    {
        CurrentMode  = current;
        PreviousMode = previous;
    }

    public PresentationMode CurrentMode { get; }
    public PresentationMode PreviousMode { get; }
}
