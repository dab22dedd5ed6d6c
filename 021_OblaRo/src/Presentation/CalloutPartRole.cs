namespace OblaRo.Presentation;

// What a styled callout part is for.
public enum CalloutPartRole
{
    // The line from the anchor to the bubble.
    Connector,

    // The darkened page around the quoted source.
    SourceOverlay,

    // The content side: its shape surface.
    Popup
}
