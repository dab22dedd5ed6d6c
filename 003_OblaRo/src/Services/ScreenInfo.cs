using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Platform;

namespace OblaRo.Services;

/// <summary>
/// A snapshot of an Avalonia <see cref="Screen"/> in physical pixel coordinates. Unlike the
/// live <see cref="Screen"/>, snapshots compare by value.
/// </summary>
public readonly record struct ScreenInfo( PixelRect Bounds, PixelRect WorkingArea, bool IsPrimary )
{
    /// <summary>
    /// Snapshots an Avalonia screen's physical bounds, working area, and primary flag.
    /// </summary>
    public static ScreenInfo From( Screen screen ) => new(
        screen.Bounds,
        screen.WorkingArea,
        screen.IsPrimary );

    /// <summary>
    /// The array copy gives a fixed snapshot that later screen changes do not alter.
    /// </summary>
    public static IReadOnlyList<ScreenInfo> From( IEnumerable<Screen> screens )
        => screens.Select( From ).ToArray();
}
