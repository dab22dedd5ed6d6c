/*
 * Draws the selection overlay for a single line, polyline or polygon. It shows a path through the
 * shape's vertices with one draggable handle per vertex. Around them sits a padded rectangular
 * boundary with four edge handles and four corner handles. The constructor builds every visual
 * once, and Relayout places them from the first content item's points mapped through the indicator
 * Transform, using coordinates relative to an origin 11 units beyond the padded bounds. Because
 * vertex handles are never rebuilt, CanUpdateTo accepts only content with the same point count.
 * The boundary group stays semi-transparent until the mouse is over it.
 */
#nullable enable
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Extensions;
using static OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Interaction;
using OblaRo.Presentation.Interaction;
using OblaRo.Spatial;
using WpfPoint = System.Windows.Point;
using Path = System.Windows.Shapes.Path;

namespace OblaRo.Controls.Composition;

using Color = Graphics.Color;
using Geometry = Graphics.Geometry;
using Point = Spatial.Point;
using Transform = System.Windows.Media.Transform;

/// <summary>
/// WPF selection indicator for line, polyline, and polygon visuals.
/// </summary>
public sealed class PolygonalSelectionIndicator: SelectionIndicator
{
    /// <summary>
    /// Surface-unit padding added on every side of the vertex bounds, so a bounds width of 100
    /// becomes an expanded width of 124.
    /// </summary>
    private const float BoundaryOffset = 12.0f;
    /// <summary>
    /// Opacity of the boundary group whenever the mouse is not over it and no boundary handle holds
    /// capture.
    /// </summary>
    private const double BoundaryRestingOpacity = 0.425;

    private readonly Grid _boundary;
    private readonly Path _lineBg, _lineFg, _outlineBg, _outlineFg;

    private readonly SelectionHandle _handleTL, _handleTR, _handleBR, _handleBL;
    private readonly SelectionHandle _handleT, _handleR, _handleB, _handleL;
    private readonly List<SelectionHandle> _vertexHandles = [];

    public PolygonalSelectionIndicator(
        ImmutableArray<IndicatorVisual> content,
        Spatial.IScaleTranslateMatrix transform
    ) : base(content, transform)
    {
        // The wide transparent stroke gives a 6-unit hit area that shows the move cursor; the
        // visible 2-unit stroke above it ignores hit tests.
        _lineBg = new Path
        {
            Stroke = Brushes.Transparent,
            StrokeThickness = 6,
            StrokeLineJoin = PenLineJoin.Bevel,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = MoveCursor()
        };

        _lineFg = new Path
        {
            Stroke = new SolidColorBrush(new Color("#3366FF").ToWpfColor()),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };

        // Line paths are added before the boundary and the vertex handles, so those later children
        // draw on top of them.
        Children.Add(_lineBg);
        Children.Add(_lineFg);

        // Transparent 3-unit hit area along the boundary rectangle that carries the move cursor.
        _outlineBg = new Path
        {
            Stroke = Brushes.Transparent,
            StrokeThickness = 3,
            StrokeLineJoin = PenLineJoin.Bevel,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = MoveCursor()
        };
        // Foreground outline: stroke accent color, no fill, not hit-test-visible (bg outline handles moves)
        _outlineFg = new Path
        {
            Stroke = new SolidColorBrush(new Color("#3366FF").ToWpfColor()),
            StrokeThickness = 1,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };

        // Create bounding control points as polyline-specific handles
        _handleT = CreateHandle(IndicatorDragKind.Edge, 0, 8f, 0f);
        _handleR = CreateHandle(IndicatorDragKind.Edge, 1, 8f, 0f);
        _handleB = CreateHandle(IndicatorDragKind.Edge, 2, 8f, 0f);
        _handleL = CreateHandle(IndicatorDragKind.Edge, 3, 8f, 0f);

        // Corner indexes run clockwise from top-left, matching the edge order top, right, bottom,
        // left.
        _handleTL = CreateHandle(IndicatorDragKind.Corner, 0, 11f, 1.5f);
        _handleTR = CreateHandle(IndicatorDragKind.Corner, 1, 11f, 1.5f);
        _handleBR = CreateHandle(IndicatorDragKind.Corner, 2, 11f, 1.5f);
        _handleBL = CreateHandle(IndicatorDragKind.Corner, 3, 11f, 1.5f);

        // Starts dimmed; MouseEnter raises it to full opacity.
        _boundary = new Grid { Opacity = BoundaryRestingOpacity };
        _boundary.MouseEnter += (_, _) => _boundary.Opacity = 1.0;
        // A handle dragged past the Grid's area still holds capture, so the leave is ignored and
        // the boundary stays opaque during the drag.
        _boundary.MouseLeave += (_, _) =>
        {
            // Keep the indicator engaged while an inner handle still has mouse capture
            if (Mouse.Captured is SelectionHandle captured 
                && _boundary.Children.Contains(captured)) return;
            
            _boundary.Opacity = BoundaryRestingOpacity;
        };
        
        // The outline goes in before the handles so the handles draw over it.
        _boundary.Children.Add(_outlineBg);
        _boundary.Children.Add(_outlineFg);
        _boundary.Children.Add(_handleT);
        _boundary.Children.Add(_handleR);
        _boundary.Children.Add(_handleB);
        _boundary.Children.Add(_handleL);
        _boundary.Children.Add(_handleTL);
        _boundary.Children.Add(_handleTR);
        _boundary.Children.Add(_handleBR);
        _boundary.Children.Add(_handleBL);
        Children.Add(_boundary);

        // One vertex handle per point of the first content item; this count is fixed for the
        // indicator's lifetime.
        var pointCount = PointCount(Content);
        for(var index = 0; index < pointCount; index++)
        {
            var handle = CreateHandle(IndicatorDragKind.Vertex, index, 11f, 5.5f);
            _vertexHandles.Add(handle);
            Children.Add(handle);
        }

        // Initial placement; later changes call Relayout again.
        Relayout();
    }

    public override bool CanUpdateTo(ImmutableArray<IndicatorVisual> content)
    {
        // Only a single visual whose geometry is a Line, Polyline or Polygon qualifies.
        var isValid = content.Length == 1 && content[0].Visual.Geometry is Line or Polyline or Polygon;
        // Vertex handles are not rebuilt, so the point count must match the one used at
        // construction.
        return isValid && PointCount(content) == _vertexHandles.Count;
    }

    protected override void Relayout()
    {
        var points = TransformedPoints();
        var bounds = Extent.GetBounds(points);
        // With bounds (50, 40, 100, 60), the expanded extent is (38, 28, 124, 84).
        var expanded = new Extent(bounds.X - BoundaryOffset, bounds.Y - BoundaryOffset,
            bounds.Width + BoundaryOffset * 2, bounds.Height + BoundaryOffset * 2);

        // Shifts the control a further 11 up-left to leave room for handles; in the example the
        // translate is (27, 17), the width 146 and the height 106.
        RenderTransform = new TranslateTransform(expanded.X - 11f, expanded.Y - 11f);
        Width = expanded.Width + 22f;
        Height = expanded.Height + 22f;

        // Equals the RenderTransform offset, so subtracting it turns indicator-space points into
        // the control's own coordinates.
        var localOrigin = new OblaRo.Spatial.Point(expanded.X - 11f, expanded.Y - 11f);
        var boundaryGeom = IndicatorGeometry.Combine(
            new Rectangle(expanded).Yield(), localOrigin);
        _outlineBg.Data = boundaryGeom;
        _outlineFg.Data = boundaryGeom;

        // In the example, the point (50, 40) maps to (23, 23), which is 11 of margin plus 12 of
        // padding.
        var localPoints = new WpfPoint[points.Length];
        for(var i = 0; i < points.Length; i++)
            localPoints[i] = new WpfPoint(points[i].X - localOrigin.X, points[i].Y - localOrigin.Y);

        // Only a Polygon closes its figure, joining the last vertex back to the first.
        var linePathData = BuildOutline(localPoints,
            closed: Content[0].Visual.Geometry is Polygon);
        _lineBg.Data = linePathData;
        _lineFg.Data = linePathData;

        // Bounded by both counts; each handle is shifted up-left by 5.5, half of the 11 passed
        // when it was created.
        for(var index = 0; index < _vertexHandles.Count && index < localPoints.Length; index++)
            Position(_vertexHandles[index], localPoints[index].X - 5.5, localPoints[index].Y - 5.5);

        // Locally the rectangle spans 11 to 11 + w across and 11 to 11 + h down; every boundary
        // handle is placed against those edges.
        var w = (float)expanded.Width;
        var h = (float)expanded.Height;
        Position(_handleTL, 5.5, 5.5);
        Position(_handleTR, 11f + w + HandleOffsetVertex, 5.5);
        Position(_handleBL, 5.5, 11f + h + HandleOffsetVertex);
        Position(_handleBR, 11f + w + HandleOffsetVertex, 11f + h + HandleOffsetVertex);
        // Edge handles sit at the midpoints, shifted back by 4; with w = 124, the top handle's x
        // is 11 + 62 - 4 = 69.
        Position(_handleT, 11f + (w / 2) - 4f, 7.0);
        Position(_handleR, 11f + w - 4f, 11f + (h / 2) - 4f);
        Position(_handleB, 11f + (w / 2) - 4f, 11f + h - 4f);
        Position(_handleL, 7.0, 11f + (h / 2) - 4f);
    }

    /// <summary>
    /// Maps the first content item's geometry through the indicator Transform into the space that
    /// Relayout lays out in.
    /// </summary>
    private ImmutableArray<Point> TransformedPoints() =>
        Content[0].Geometry.Transform(Transform).Points;

    private static int PointCount(ImmutableArray<IndicatorVisual> content)
    {
        // A default or empty array yields 0 instead of throwing.
        return content.IsDefaultOrEmpty ? 0 : content[0].Geometry.Points.Length;
    }

    /// <summary>
    /// Builds an unfilled figure through the points, with all segments stroked and not
    /// smooth-joined. Fewer than two points yields an empty geometry. The geometry is frozen so it
    /// is immutable and can be shared by the background and foreground paths.
    /// </summary>
    private static System.Windows.Media.Geometry BuildOutline(IReadOnlyList<WpfPoint> points, bool closed)
    {
        var geometry = new StreamGeometry();
        if(points.Count >= 2)
        {
            using var context = geometry.Open();
            context.BeginFigure(points[0], false, closed);
            context.PolyLineTo(points.Skip(1).ToArray(), true, false);
        }
        geometry.Freeze();
        return geometry;
    }
}
