/*
 * Draws the frame for a rectangular selection as one padded element, placed so that the selection
 * bounds sit Pad units in from its top-left corner. It contains a wide transparent outline that
 * serves as the move target, a thin visible outline and the transformed geometries, with eight
 * scale handles on top. The constructor builds these parts once. Relayout then moves and sizes all
 * of them from the current Bounds, and the base class calls it again after UpdateGeometry.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using Color = OblaRo.Graphics.Color;
using Geometry = OblaRo.Graphics.Geometry;
using Point = OblaRo.Spatial.Point;

namespace OblaRo.Controls.Composition;

/// <summary>
///     The selection indicator for a rectangular selection: corner and edge scale handles with a
///     blue outline around the bounding box, which also serves as a wider move target.
/// </summary>
public sealed class RectangularSelectionIndicator : SelectionIndicator
{
	/// <summary>
	/// Margin between the element's edge and the selection bounds, leaving room outside the bounds
	/// for the handles and the outline strokes.
	/// </summary>
	private const float Pad = 11f;
	private const float GeometriesThickness = 1f;

	private readonly Path _outlineBg;
	private readonly Path _outlineFg;
	private readonly Path _geometries;

	private readonly SelectionHandle _handleTL;
	private readonly SelectionHandle _handleTR;
	private readonly SelectionHandle _handleBL;
	private readonly SelectionHandle _handleBR;
	private readonly SelectionHandle _handleT;
	private readonly SelectionHandle _handleR;
	private readonly SelectionHandle _handleB;
	private readonly SelectionHandle _handleL;

	public RectangularSelectionIndicator(ImmutableArray<IndicatorVisual> content,
	                                     IScaleTranslateMatrix transform)
		: base(content, transform)
	{
		// A Transparent stroke is still hit-testable in WPF, so this wide band around the outline
		// catches the pointer and shows the move cursor.
		_outlineBg = new Path
		             {
			             Stroke = Brushes.Transparent,
			             StrokeThickness = OuterBorderThickness,
			             StrokeLineJoin = PenLineJoin.Bevel,
			             HorizontalAlignment = HorizontalAlignment.Left,
			             VerticalAlignment = VerticalAlignment.Top,
			             Cursor = MoveCursor()
		             };

		// Not hit-testable, so pointer input passes through this thin visible line to the move
		// band beneath it.
		_outlineFg = new Path
		             {
			             Stroke = new SolidColorBrush(new Color("#3366FF").ToWpfColor()),
			             StrokeThickness = 2,
			             StrokeLineJoin = PenLineJoin.Round,
			             HorizontalAlignment = HorizontalAlignment.Left,
			             VerticalAlignment = VerticalAlignment.Top,
			             IsHitTestVisible = false
		             };

		_geometries = new Path
		              {
			              Stroke = new SolidColorBrush(new Color("#3366FF").ToWpfColor()),
			              StrokeThickness = GeometriesThickness,
			              StrokeLineJoin = PenLineJoin.Round,
			              HorizontalAlignment = HorizontalAlignment.Left,
			              VerticalAlignment = VerticalAlignment.Top
		              };

		Children.Add(_outlineBg);
		Children.Add(_outlineFg);
		Children.Add(_geometries);

		// Indices run clockwise from the top-left: corners TL 0, TR 1, BR 2, BL 3, and edges T 0,
		// R 1, B 2, L 3. CursorFor depends on this order, since indices 0 and 2 choose the NW-SE
		// or vertical cursor.
		_handleTL = CreateHandle(IndicatorDragKind.ScaleCorner, 0, HandleSizeVertex, 1.5f);
		_handleTR = CreateHandle(IndicatorDragKind.ScaleCorner, 1, HandleSizeVertex, 1.5f);
		_handleBR = CreateHandle(IndicatorDragKind.ScaleCorner, 2, HandleSizeVertex, 1.5f);
		_handleBL = CreateHandle(IndicatorDragKind.ScaleCorner, 3, HandleSizeVertex, 1.5f);
		_handleT = CreateHandle(IndicatorDragKind.ScaleEdge, 0, HandleSizeEdge, 0f);
		_handleR = CreateHandle(IndicatorDragKind.ScaleEdge, 1, HandleSizeEdge, 0f);
		_handleB = CreateHandle(IndicatorDragKind.ScaleEdge, 2, HandleSizeEdge, 0f);
		_handleL = CreateHandle(IndicatorDragKind.ScaleEdge, 3, HandleSizeEdge, 0f);

		// Corners are added after the edges, so on a tiny selection they are drawn over the edge
		// handles they overlap.
		Children.Add(_handleT);
		Children.Add(_handleR);
		Children.Add(_handleL);
		Children.Add(_handleB);
		Children.Add(_handleTL);
		Children.Add(_handleTR);
		Children.Add(_handleBL);
		Children.Add(_handleBR);

		Relayout();
	}

	/// <summary>
	/// Only the count is compared, so any selection with the same number of visuals can be
	/// retargeted in place.
	/// </summary>
	public override bool CanUpdateTo(ImmutableArray<IndicatorVisual> content) =>
		!content.IsDefaultOrEmpty && content.Length == Content.Length;

	protected override void Relayout()
	{
		var width = Bounds.Width;
		var height = Bounds.Height;
		// Replaces the translate set by SetContent, so that local point (Pad, Pad) lands on the
		// top-left corner of Bounds.
		RenderTransform = new TranslateTransform(Bounds.X - Pad, Bounds.Y - Pad);
		Width = width + Pad * 2;
		Height = height + Pad * 2;

		var origin = new Point(Bounds.X - Pad, Bounds.Y - Pad);
		var outline = IndicatorGeometry.Combine(new Geometry.Rectangle(Bounds).Yield(), origin);
		_outlineBg.Data = outline;
		_outlineFg.Data = outline;

		var geom = IndicatorGeometry.Combine(Geometries, origin);
		_geometries.Data = geom;

		// Each handle is centred on its anchor point. With Pad 11 and size 11 (offset -5.5), TL
		// sits at 5.5 and is centred at 11. For a width of 100, TR sits at x 105.5 and is centred
		// at 111, which is Pad + width. Edge handles (size 8, offset -4) centre on edge midpoints
		// in the same way.
		Position(_handleTL, Pad / 2, Pad / 2);
		Position(_handleTR, Pad + width + HandleOffsetVertex, Pad / 2);
		Position(_handleBL, Pad / 2, Pad + height + HandleOffsetVertex);
		Position(_handleBR, Pad + width + HandleOffsetVertex, Pad + height + HandleOffsetVertex);
		Position(_handleT, Pad + width / 2 + HandleOffsetEdge, Pad + HandleOffsetEdge);
		Position(_handleR, Pad + width + HandleOffsetEdge, Pad + height / 2 + HandleOffsetEdge);
		Position(_handleB, Pad + width / 2 + HandleOffsetEdge, Pad + height + HandleOffsetEdge);
		Position(_handleL, Pad + HandleOffsetEdge, Pad + height / 2 + HandleOffsetEdge);
	}
}
