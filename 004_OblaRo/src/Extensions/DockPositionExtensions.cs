namespace OblaRo.Extensions;

/// <summary>
/// How dock positions map onto the dock manager's split panes.
/// </summary>
public static class DockPositionExtensions
{
    /// <summary>
    /// Whether the position's group lies inside the centre split pane (the "DockedCenter" group and
    /// its wings) rather than being a split pane of the dock manager itself.
    /// </summary>
    public static bool IsNested(this DockPosition position)
        => position.ToString().StartsWith("DockedCenter", StringComparison.Ordinal);

    /// <summary>
    /// The docked group a view's side is placed in: views name their side (Left, Bottom, ...), the presenter's
    /// groups are the docked ones; the centre goes to the top group, which fills the rest of the window.
    /// </summary>
    public static DockPosition ToDockedGroup(this DockPosition position) => position switch
    {
        DockPosition.Left or DockPosition.Before => DockPosition.DockedLeft,
        DockPosition.Right or DockPosition.TopRight or DockPosition.BottomRight or DockPosition.Trailing
            or DockPosition.RightSidebar => DockPosition.DockedRight,
        DockPosition.Bottom or DockPosition.BottomLeft => DockPosition.DockedBottom,
        DockPosition.Top or DockPosition.Center or DockPosition.Middle or DockPosition.Document => DockPosition.DockedTop,
        _ => position,
    };
}
