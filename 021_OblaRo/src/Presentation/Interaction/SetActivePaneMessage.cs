using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>Asks the host to make the pane at <paramref name="PaneIndex" /> the active pane.</summary>
public sealed record SetActivePaneMessage(int PaneIndex) : HostMessage;
