namespace OblaRo;

/// <summary>
/// Where a dockable view is placed in the main window's layout.
/// </summary>
public enum DockPosition
{
    /// <summary>No position.</summary>
    None,
    /// <summary>Docked at the left edge.</summary>
    Left,
    /// <summary>Docked at the top edge.</summary>
    Top,
    /// <summary>Docked at the right edge.</summary>
    Right,
    /// <summary>Docked at the bottom edge.</summary>
    Bottom,
    /// <summary>In the centre (document) area.</summary>
    Center,
    /// <summary>Docked at the right edge, in its upper part.</summary>
    TopRight,
    /// <summary>Docked at the right edge, in its lower part.</summary>
    BottomRight,
    /// <summary>Docked at the bottom edge, in its left part.</summary>
    BottomLeft,
    /// <summary>In a floating window.</summary>
    Float,
    /// <summary>Docked before (left of) the content.</summary>
    Before,
    /// <summary>Docked after (right of) the content.</summary>
    Trailing,
    /// <summary>In the middle of the document area.</summary>
    Middle,
    /// <summary>In the document area.</summary>
    Document,
    /// <summary>In the right sidebar.</summary>
    RightSidebar,
    /// <summary>In the docked left pane group.</summary>
    DockedLeft,
    /// <summary>In the docked top pane group.</summary>
    DockedTop,
    /// <summary>In the docked right pane group.</summary>
    DockedRight,
    /// <summary>In the docked bottom pane group.</summary>
    DockedBottom,
    /// <summary>Floating, and never docked.</summary>
    FloatingOnly,
    /// <summary>Floating, and dockable.</summary>
    DockableFloating,
}
