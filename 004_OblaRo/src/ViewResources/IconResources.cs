/*
 * Builds the viewer's toolbar icons once, each from a path-markup string, as static frozen images
 * that any view can share.
 */
using System.Windows;
using System.Windows.Media;

namespace OblaRo.ViewResources;

/// <summary>
/// The viewer's toolbar icons: one-colour 16x16 shapes drawn in the control text colour.
/// </summary>
public static class IconResources
{
    /// <summary>
    /// Static property initialisers run once, so each icon is a single instance for the whole
    /// process.
    /// </summary>
    public static ImageSource PlayPause { get; } = Icon("M2,2 L9,8 L2,14 Z M10,2 H12 V14 H10 Z M13,2 H15 V14 H13 Z");
    public static ImageSource Volume { get; } = Icon("M1,6 H4 L8,2 V14 L4,10 H1 Z M10,5 A4,4 0 0 1 10,11 V9.5 A2.5,2.5 0 0 0 10,6.5 Z");
    public static ImageSource Muted { get; } = Icon("M1,6 H4 L8,2 V14 L4,10 H1 Z M10,6 L11,5 L13,7 L15,5 L16,6 L14,8 L16,10 L15,11 L13,9 L11,11 L10,10 L12,8 Z");
    public static ImageSource Loop { get; } = Icon("M3,7 A5,5 0 0 1 13,7 H15 L12,10 L9,7 H11 A3,3 0 0 0 5,7 Z M13,9 A5,5 0 0 1 3,9 H1 L4,6 L7,9 H5 A3,3 0 0 0 11,9 Z");
    public static ImageSource SkipBackward { get; } = Icon("M13,2 L5,8 L13,14 Z M2,2 H4 V14 H2 Z");
    public static ImageSource SkipForward { get; } = Icon("M3,2 L11,8 L3,14 Z M12,2 H14 V14 H12 Z");
    public static ImageSource Floating { get; } = Icon("M1,5 H11 V15 H1 Z M5,1 H15 V11 H12 V4 H5 Z");
    public static ImageSource Docked { get; } = Icon("M1,1 H15 V15 H1 Z M3,5 V13 H13 V5 Z");

    private static ImageSource Icon(string data)
    {
        // Geometry.Parse reads WPF path markup; the shape is filled with the control text brush
        // and has no outline pen.
        var image = new DrawingImage(new GeometryDrawing(SystemColors.ControlTextBrush, null, Geometry.Parse(data)));
        // Frozen, so the one instance serves every view and thread.
        image.Freeze();
        return image;
    }
}
