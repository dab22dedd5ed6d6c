using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Commands;

// Scope (active pane, all panes, or a floating pane) x edge: Add Left|Right|Below|Above.
public sealed record AddPaneCommand(
    PaneEdge Edge,
    PaneAddScope Scope,
    int ReferencePaneIndex,
    float GapSize = 20f) : CompositionCommand;
