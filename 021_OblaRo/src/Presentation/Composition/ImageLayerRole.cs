namespace OblaRo.Presentation.Composition;

// What a linked image layer is for.
public enum ImageLayerRole
{
    /// <summary>
    /// Layer roles mirror CalloutPartRole's three parts alongside page, background and labels.
    /// </summary>
    Background,
    Page,
    CalloutConnector,
    CalloutSourceOverlay,
    CalloutPopup,
    Labels,
    Other
}
