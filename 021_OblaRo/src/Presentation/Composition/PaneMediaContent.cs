namespace OblaRo.Presentation.Composition;

/// <summary>
/// One pane's media: the playing frame and its scroller.
/// </summary>
public sealed record PaneMediaContent(OblaRo.Graphics.Visual Media, OblaRo.Graphics.Visual Scroller);
