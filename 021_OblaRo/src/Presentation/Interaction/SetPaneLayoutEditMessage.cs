using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Tells a pane whether the desktop show-composer's Pane layout gesture may edit it:
/// cross-pane placement grips, canvas-region resizing/panning/spanning, and framing focus
/// changes.
/// </summary>
public sealed record SetPaneLayoutEditMessage(bool Enabled, int PaneIndex = -1) : HostMessage;
