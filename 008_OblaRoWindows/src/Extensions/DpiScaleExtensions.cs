using System.Windows;
using OblaRo.Spatial;

namespace OblaRo.Windows.Extensions;

/// <summary>
/// DPI scales in the common format, for the controls of this assembly.
/// </summary>
internal static class DpiScaleExtensions
{
    /// <summary>
    /// The scale is 1.0 at 96 dpi and 1.5 at 144 dpi.
    /// </summary>
    internal static OblaRo.Spatial.Vector ToVector(this DpiScale dpiScale)
        => new((float) dpiScale.DpiScaleX, (float) dpiScale.DpiScaleY);
}
