namespace OblaRo.Settings;

/// <summary>
/// The position, size and state of a window, as last left by the user.
/// </summary>
/// <param name="X">The left edge of the restored window.</param>
/// <param name="Y">The top edge of the restored window.</param>
/// <param name="Width">The width of the restored window.</param>
/// <param name="Height">The height of the restored window.</param>
/// <param name="IsMaximized">Whether the window was maximized.</param>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool IsMaximized)
{
    /// <summary>
    /// Gets the bounds of the restored window.
    /// </summary>
    public ExtentI Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// Creates a placement from the restored window's bounds.
    /// </summary>
    public static WindowPlacement From(ExtentI bounds, bool isMaximized) =>
        new(bounds.X, bounds.Y, bounds.Width, bounds.Height, isMaximized);
}
