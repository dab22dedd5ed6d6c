namespace OblaRo.Presentation.Composition;

/// <summary>
/// The pane a transport request applies to and, for a linked clip, the
/// linked pane and media key.
/// </summary>
public sealed record TransportTarget(int PaneIndex, Id<OblaRo.Graphics.Visual>? LinkedPaneId, OblaRo.Graphics.SemanticKey? MediaKey, bool IsLinkedClip);
