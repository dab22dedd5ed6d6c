using OblaRo.Graphics.Commands;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Command to scroll a specific pane to a new offset.
/// </summary>
/// <param name="PaneIndex">The index of the pane to scroll.</param>
/// <param name="Offset">The final scroll offset applied to the targeted pane.</param>
/// <param name="GapSize">The gap size.</param>
public sealed record ScrollPaneCommand(int PaneIndex, Vector Offset, float GapSize) : CompositionCommand;
