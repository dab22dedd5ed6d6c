namespace OblaRo.Presentation.Composition;

/// <summary>A transport identity: the media and, for a linked clip, its pane.</summary>
public readonly record struct TransportItem(Id<OblaRo.Graphics.Visual> MediaId, Id<OblaRo.Graphics.Visual>? LinkedPaneId);
