/*
 * Gives no cursor for pointers that aren't Select, and the system crosshair when the pointer has
 * no colour. Otherwise it returns a cached cursor or builds one from two stacked crosses in a Grid
 * scaled by the UI scale, then turns it into a cursor at the target's DPI.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics.Interaction;

namespace OblaRo.Controls.Composition;

/// <summary>
/// Builds the tool pointer, a crosshair in the tool's colour over a white outline, and caches it
/// per colour, monitor DPI and UI scale. Appearances other than the tool pointer get none.
/// </summary>
internal static class ToolCursorFactory
{
    private const double GlyphSize = 19;
    /// <summary>
    /// 19 / 2 = 9.5, so both strokes cross at the centre of the 19-unit square.
    /// </summary>
    private const double Mid = GlyphSize / 2;

    private static readonly Dictionary<CursorKey, Cursor> _cache = [];

    public static Cursor? GetCursor(PointerAppearance pointer, Visual target)
    {
        if (pointer.Kind != PointerKind.Select)
            return null;

        // Without a tool colour the system crosshair serves.
        if (pointer.Color is not { } toolColor)
            return Cursors.Cross;

        var color = toolColor.ToWpfColor();
        var dpi = VisualTreeHelper.GetDpi(target).ToVector();
        var uiScale = Globals.UIScale;
        // A change in the colour, either DPI axis or the UI scale builds and keeps a new cursor;
        // earlier entries stay cached.
        var key = new CursorKey(color, dpi.X, dpi.Y, uiScale);

        if (_cache.TryGetValue(key, out var cached))
            return cached;

        var grid = new Grid { LayoutTransform = new ScaleTransform(uiScale, uiScale) };
        // The thick white cross goes in first, so it sits under the 1-unit coloured one and shows
        // a 1-unit white edge on each side.
        grid.Children.Add(CreateCross(Brushes.White, 3));
        grid.Children.Add(CreateCross(new SolidColorBrush(color), 1));

        var cursor = grid.ToCursor(dpi);
        // A failed conversion isn't cached, so the next call tries again.
        if (cursor is not null)
            _cache[key] = cursor;

        return cursor;
    }

    private static Path CreateCross(Brush stroke, double thickness)
    {
        var geometry = new GeometryGroup();
        geometry.Children.Add(new LineGeometry(new System.Windows.Point(0, Mid), new System.Windows.Point(GlyphSize, Mid)));
        geometry.Children.Add(new LineGeometry(new System.Windows.Point(Mid, 0), new System.Windows.Point(Mid, GlyphSize)));
        geometry.Freeze();

        return new Path
        {
            Data = geometry,
            Stroke = stroke,
            StrokeThickness = thickness,
            Width = GlyphSize,
            Height = GlyphSize,
            SnapsToDevicePixels = true,
        };
    }

    private readonly record struct CursorKey(Color Color, float DpiX, float DpiY, float UIScale);
}
