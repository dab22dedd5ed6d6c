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
}
