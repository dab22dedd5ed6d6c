/*
 * Draws the selection indicator for one highlight whose geometry is a union of row rectangles. It
 * shows the shape's own outline, a faint rectangle pushed out by BoundaryOffset that carries eight
 * handles, and two stem handles with connector lines at the first row's top-left and the last
 * row's bottom-right. The constructor builds every visual once and adds them to Children in a
 * fixed order, then calls Relayout. Relayout places and sizes the canvas from Bounds, rebuilds
 * both path geometries against one shared origin, and positions the handles and stems. CanUpdateTo
 * reuses Applies, so the indicator is kept only while the content still has this form.
 */
#region

using Autofac;
using OblaRo.Extensions;
using RectangleUnion = OblaRo.Graphics.Geometry.RectangleUnion;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = OblaRo.Graphics.Color;
using Point = OblaRo.Spatial.Point;
using Rectangle = OblaRo.Graphics.Geometry.Rectangle;

#endregion

namespace OblaRo.Controls.Composition;

/// <summary>
/// Selection indicator for a snapped highlight - a single visual whose geometry is a
/// <see cref="RectangleUnion"/> of axis-aligned rows. The shape is drawn as is, surrounded by
/// an outline expanded by <see cref="BoundaryOffset"/> that carries the bounding-box handles,
/// with stem handles at the first and last rows.
/// </summary>
public sealed class SnappedHighlightSelectionIndicator : SelectionIndicator
{
	// Distance from each parent highlight edge to the rendered outer indicator boundary.
	private const float BoundaryOffset = 12f;

	// Opacity of the outline boundary while the mouse is not over it.
	private const double BoundaryRestingOpacity = 0.425;

	// Padding between the canvas edge and the outline on each side, leaving room for the handles.
	private const float Pad = 11f;

	private const float StemThickness = 4f;

	private readonly Grid _boundary;
	private readonly Path _shapeBg;
	private readonly Path _shapeFg;
	private readonly Path _outlineBg;
	private readonly Path _outlineFg;
	private readonly SelectionHandle _handleTL;
	private readonly SelectionHandle _handleTR;
	private readonly SelectionHandle _handleBR;
	private readonly SelectionHandle _handleBL;
	private readonly SelectionHandle _handleT;
	private readonly SelectionHandle _handleR;
	private readonly SelectionHandle _handleB;
	private readonly SelectionHandle _handleL;
	private readonly Line _stemStart;
	private readonly Line _stemEnd;
	private readonly SelectionHandle _handleStart;
	private readonly SelectionHandle _handleEnd;

	public SnappedHighlightSelectionIndicator(ImmutableArray<IndicatorVisual> content,
		IScaleTranslateMatrix transform) : base(content, transform)
	{
		// One brush is shared by every visible stroke: shape, outline and both stems.
		var stroke = new SolidColorBrush(new Color("#3366FF").ToWpfColor());

		// This wide transparent stroke is the hit target for moving the shape, and the thin stroke
		// in _shapeFg is drawn over it with hit testing off, so clicks on the visible line reach
		// this path.
		_shapeBg = new Path {
			Stroke = Brushes.Transparent,
			StrokeThickness = 6,
			StrokeLineJoin = PenLineJoin.Bevel,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Cursor = MoveCursor()
		};

		_shapeFg = new Path {
			Stroke = stroke,
			StrokeThickness = 2,
			StrokeLineJoin = PenLineJoin.Round,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			IsHitTestVisible = false
		};

		// With no ZIndex set, WPF draws later children on top, so this order puts the foreground
		// stroke over its hit area. The boundary and stems added afterwards sit above both.
		Children.Add(_shapeBg);
		Children.Add(_shapeFg);

		_outlineBg = new Path {
			Stroke = Brushes.Transparent,
			StrokeThickness = 3,
			StrokeLineJoin = PenLineJoin.Bevel,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Cursor = MoveCursor()
		};

		_outlineFg = new Path {
			Stroke = stroke,
			StrokeThickness = 1,
			StrokeLineJoin = PenLineJoin.Round,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			IsHitTestVisible = false
		};

		// --- Outline bounding-box handles ---
		_handleT = CreateHandle(IndicatorDragKind.Edge, 0, 8f, 0);
		// Edge indices 0 to 3 follow the side order top, right, bottom, left that Relayout uses to
		// place them. Corner indices 0 to 3 run clockwise from top-left.
		_handleR = CreateHandle(IndicatorDragKind.Edge, 1, 8f, 0);
		_handleB = CreateHandle(IndicatorDragKind.Edge, 2, 8f, 0);
		_handleL = CreateHandle(IndicatorDragKind.Edge, 3, 8f, 0);
		_handleTL = CreateHandle(IndicatorDragKind.Resize, 0, Pad, 1.5f);
		_handleTR = CreateHandle(IndicatorDragKind.Resize, 1, Pad, 1.5f);
		_handleBR = CreateHandle(IndicatorDragKind.Resize, 2, Pad, 1.5f);
		_handleBL = CreateHandle(IndicatorDragKind.Resize, 3, Pad, 1.5f);

		_boundary = new Grid {
			Opacity = BoundaryRestingOpacity,
		};
		_boundary.MouseEnter += (_, _) => _boundary.Opacity = 1.0;
		// While a handle inside the boundary holds mouse capture, the outline stays fully opaque
		// even after the cursor leaves it during a drag. A stem handle does not belong to
		// _boundary, so capture by one of those still lets it fade.
		_boundary.MouseLeave += (_, _) => {
			var captured = Mouse.Captured as SelectionHandle;
			if (captured is null || !_boundary.Children.Contains(captured))
				_boundary.Opacity = BoundaryRestingOpacity;
		};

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

		// --- Stem vertex connectors (vertical segments at the earliest / latest boundary) ---
		_stemStart = CreateStem(stroke);
		_stemEnd = CreateStem(stroke);
		Children.Add(_stemStart);
		Children.Add(_stemEnd);

		// Index 0 is the stem handle at the first row and index 1 the one at the last row.
		_handleStart = CreateHandle(IndicatorDragKind.StemVertex, 0, Pad, 5.5f);
		_handleEnd = CreateHandle(IndicatorDragKind.StemVertex, 1, Pad, 5.5f);
		Children.Add(_handleStart);
		Children.Add(_handleEnd);

		Relayout();
	}

	private static Line CreateStem(Brush stroke) => new() {
		Stroke = stroke,
		StrokeThickness = StemThickness,
		HorizontalAlignment = HorizontalAlignment.Left,
		VerticalAlignment = VerticalAlignment.Top,
		IsHitTestVisible = false
	};

	/// <summary>
	/// Matches only content with exactly one visual whose DeltaScale is exactly 1 and whose
	/// geometry is a RectangleUnion with rows. Empty content, several visuals, or any other scale
	/// gives false.
	/// </summary>
	public static bool Applies(ImmutableArray<IndicatorVisual> content) =>
		content is [ { DeltaScale: 1f, Visual.Geometry: RectangleUnion { HasRows: true } } ];

	public override bool CanUpdateTo(ImmutableArray<IndicatorVisual> content) => Applies(content);

	protected override void Relayout()
	{
		// --- Outline geometry ---
		var innerExtent = Bounds;
		// Example: Bounds (100, 50, 200, 40) gives an outline of (88, 38, 224, 64). The canvas is
		// then translated to (77, 27) and sized 246 by 86.
		var outlineExtent = new Extent(
			innerExtent.X - BoundaryOffset,
			innerExtent.Y - BoundaryOffset,
			innerExtent.Width + BoundaryOffset * 2,
			innerExtent.Height + BoundaryOffset * 2);

		// the canvas extends beyond the outline by Pad on each side
		RenderTransform = new TranslateTransform(outlineExtent.X - Pad, outlineExtent.Y - Pad);
		Width = outlineExtent.Width + Pad * 2;
		Height = outlineExtent.Height + Pad * 2;

		// This origin is the canvas's top-left in content coordinates, the same point used for the
		// RenderTransform. Both geometries are built against it, so they line up with canvas-local
		// positions, and the outline lands at (Pad, Pad).
		var outlineOrigin = new Point(outlineExtent.X - Pad, outlineExtent.Y - Pad);
		var outlineGeometry = IndicatorGeometry.Combine([ new Rectangle(outlineExtent) ], outlineOrigin);
		_outlineBg.Data = outlineGeometry;
		_outlineFg.Data = outlineGeometry;

		// --- Inner shape geometry ---
		var shapeGeometry = IndicatorGeometry.Combine(Geometries, outlineOrigin);
		_shapeBg.Data = shapeGeometry;
		_shapeFg.Data = shapeGeometry;

		// --- Handles ---
		var w = outlineExtent.Width;
		var h = outlineExtent.Height;

		// The top-left corner handle is placed at Pad / 2 on both axes. The other corners are
		// offset from the outline's far edges by HandleOffsetVertex.
		Position(_handleTL, Pad / 2, Pad / 2);
		Position(_handleTR, Pad + w + HandleOffsetVertex, Pad / 2);
		Position(_handleBL, Pad / 2, Pad + h + HandleOffsetVertex);
		Position(_handleBR, Pad + w + HandleOffsetVertex, Pad + h + HandleOffsetVertex);

		// The 4 offsets centre each edge handle on the midpoint of its side of the outline.
		Position(_handleT, Pad + w / 2 - 4f, Pad - 4f);
		Position(_handleR, Pad + w - 4f, Pad + h / 2 - 4f);
		Position(_handleB, Pad + w / 2 - 4f, Pad + h - 4f);
		Position(_handleL, Pad - 4f, Pad + h / 2 - 4f);

		// --- Stem vertices + connectors (anchored at the earliest / latest snapped row) ---
		Point stemStart;
		float stemStartHeight;
		Point stemEnd;
		float stemEndHeight;

		// This is the same pattern Applies checks. The else branch anchors the stems at the
		// corners of Bounds with zero height.
		if (Geometries is [ RectangleUnion { HasRows: true } union ]) {
			stemStart = union.Rows[0].TopLeft;
			stemStartHeight = union.Rows[0].Height;
			stemEnd = union.Rows[^1].BottomRight;
			stemEndHeight = union.Rows[^1].Height;
		} else {
			stemStart = innerExtent.TopLeft;
			stemStartHeight = 0f;
			stemEnd = innerExtent.BottomRight;
			stemEndHeight = 0f;
		}

		// Subtracting the origin converts the content coordinates into canvas-local ones, matching
		// the geometries.
		var stemStartX = stemStart.X - outlineOrigin.X;
		var stemStartBase = stemStart.Y - outlineOrigin.Y;
		var stemEndX = stemEnd.X - outlineOrigin.X;
		var stemEndBase = stemEnd.Y - outlineOrigin.Y;

		Position(_handleStart, stemStartX + HandleOffsetVertex, stemStartBase + HandleOffsetVertex);
		Position(_handleEnd, stemEndX + HandleOffsetVertex, stemEndBase + HandleOffsetVertex);
		// The start stem runs down from 5.5 below the first row's top to that row's bottom. The
		// end stem runs up from 5.5 above the last row's bottom to that row's top. Example: a row
		// height of 20 gives a 14.5-long line.
		LayStem(_stemStart, stemStartX, stemStartBase + 5.5f, stemStartBase + stemStartHeight);
		LayStem(_stemEnd, stemEndX, stemEndBase - 5.5f, stemEndBase - stemEndHeight);
	}

	private static void LayStem(Line stem, float x, float fromY, float toY)
	{
		// The stem is shown only when its length exceeds 0.5 in either direction. Example: a row
		// height of 5 gives a line from 5.5 to 5, which is 0.5 long, so it is collapsed. A height
		// of 0 gives a 5.5-long line running back toward the base, which is shown.
		var visible = fromY < toY ? toY - fromY > 0.5f : fromY - toY > 0.5f;
		stem.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		stem.X1 = x;
		stem.X2 = x;
		stem.Y1 = fromY;
		stem.Y2 = toY;
	}
}
