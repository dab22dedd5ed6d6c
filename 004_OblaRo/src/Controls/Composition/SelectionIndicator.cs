using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using Color = OblaRo.Graphics.Color;
using Geometry = OblaRo.Graphics.Geometry;
using Thickness = System.Windows.Thickness;
using Vector = OblaRo.Spatial.Vector;
using Visual = OblaRo.Graphics.Visual;

namespace OblaRo.Controls.Composition;

/// <summary>
///     Base of the selection indicators: an outline and drag handles around the bounds of the
///     selected visuals.
/// </summary>
public abstract class SelectionIndicator : Indicator
{
	protected const float OuterBorderThickness = 6f;
	protected const float InnerBorderThickness = 2f;
	protected const float HandleSizeVertex = 11f;
	/// <summary>
	/// Half the handle size, negated, so a handle positioned at a point is centred on it: an
	/// 11-unit vertex handle starts 5.5 up and left of its point.
	/// </summary>
	protected const float HandleOffsetVertex = -HandleSizeVertex * 0.5f;
	protected const float HandleSizeEdge = 8f;
	protected const float HandleOffsetEdge = -HandleSizeEdge * 0.5f;

	protected SelectionIndicator(ImmutableArray<IndicatorVisual> content,
	                             IScaleTranslateMatrix transform)
		: base(transform)
	{
		// Only the content is stored here; Relayout is left to the derived constructor, because
		// its parts are not created until after this base constructor returns.
		SetContent(content, transform);
	}

	protected IReadOnlyList<Geometry> Geometries { get; private set; } = Array.Empty<Geometry>();

	/// <summary>
	///     Whether the existing element can be retargeted to <paramref name="content" /> keeping its
	///     parts.
	/// </summary>
	public abstract bool CanUpdateTo(ImmutableArray<IndicatorVisual> content);

	protected abstract void Relayout();

	/// <summary>
	///     The strategy for the current selection: a polygonal editor for a single vertex-editable
	///     polyline/polygon/line, the snapped highlight where it applies, otherwise the rectangular
	///     scale handles.
	/// </summary>
	public static SelectionIndicator Create(ImmutableArray<IndicatorVisual> content,
	                                        IScaleTranslateMatrix transform)
	{
		// Checked first, so a single line, polyline or polygon gets point editing even when the
		// snapped highlight would also apply.
		if (content.Length == 1 && IsVertexEditable(content[0].Visual.Geometry))
			return new PolygonalSelectionIndicator(content, transform);
		if (SnappedHighlightSelectionIndicator.Applies(content))
			return new SnappedHighlightSelectionIndicator(content, transform);
		return new RectangularSelectionIndicator(content, transform);
	}

	/// <summary>
	///     Whether each vertex is directly draggable (a line, polyline or polygon) rather than only
	///     stretched.
	/// </summary>
	private static bool IsVertexEditable(Geometry geometry) =>
		geometry is Geometry.Line or Geometry.Polyline or Geometry.Polygon;

	/// <summary>
	/// A transform change builds a fresh indicator through Create instead of relaying out this one,
	/// and carries the drag subscribers over to it.
	/// </summary>
	public override Indicator WithTransform(IScaleTranslateMatrix transform) =>
		CopyHandlersTo(Create(Content, transform));

	/// <summary>
	///     Rebuild onto a new or updated selection, keeping every handler on the new instance.
	/// </summary>
	protected SelectionIndicator CopyHandlersTo(SelectionIndicator indicator)
	{
		// The delegate list is copied as it is now; later subscriptions to either instance do not
		// reach the other.
		indicator.DragRequested = DragRequested;
		return indicator;
	}

	public void UpdateGeometry(ImmutableArray<IndicatorVisual> content)
	{
		// This keeps the current transform and does not check CanUpdateTo itself. Relayout must
		// follow, since derived layouts replace the unpadded placement that SetContent sets.
		SetContent(content, Transform);
		Relayout();
	}

	/// <summary>
	///     The first selected visual, the one a drag is reported for; empty when nothing is
	///     selected.
	/// </summary>
	public Id<Visual> TargetVisualId => Content.IsDefaultOrEmpty
		? Id<Visual>.Empty
		: Content[0].Visual.Id;

	/// <summary>
	///     Surface pixels per DIP — how many surface pixels one screen pixel of drag covers: the
	///     compose matrix's inverse zoom times the target component's device-pixel ratio.
	/// </summary>
	public float SurfacePerDip => 1f / Transform.Scale.X * (Content.IsDefaultOrEmpty ? 1f : Content[0].DeltaScale);

	/// <summary>
	/// Args carry the first visual's id even when several are selected, and an empty id when none
	/// are.
	/// </summary>
	public event EventHandler<IndicatorDragMessage>? DragRequested;

	/// <summary>
	/// Modifiers are read at the moment each message is raised, not at drag start, so pressing or
	/// releasing a key mid-drag changes what later moves and the commit report.
	/// </summary>
	internal void RaiseDrag(IndicatorDragKind kind, int handleIndex, Vector surfaceDelta, bool isCommit) =>
		DragRequested?.Invoke(this,
		                      new IndicatorDragMessage(TargetVisualId, kind, handleIndex, surfaceDelta, isCommit)
		                      {
			                      Modifiers = CurrentModifiers()
		                      });

	/// <summary>
	///     The modifiers held right now, sampled on every move and release: ctrl adds a freeform
	///     handle, shift constrains the drag, alt grows around the centre.
	/// </summary>
	private static ImmutableArray<PointerActionModifier> CurrentModifiers()
	{
		var keys = Keyboard.Modifiers;
		var modifiers = ImmutableArray.CreateBuilder<PointerActionModifier>();
		// Each held key adds its entries independently. With no key held the array is empty; with
		// several, the order is control, shift, then alt.
		if (keys.HasFlag(ModifierKeys.Control)) modifiers.Add(PointerActionModifier.FreeformHandle);
		if (keys.HasFlag(ModifierKeys.Shift))
		{
			// Shift reports both constraint flags, so a consumer may test either.
			modifiers.Add(PointerActionModifier.Constrain);
			modifiers.Add(PointerActionModifier.ConstrainAxis);
		}

		if (keys.HasFlag(ModifierKeys.Alt)) modifiers.Add(PointerActionModifier.Symmetric);
		return modifiers.ToImmutable();
	}

	/// <summary>
	///     A drag handle: kind and index tags drive the edit, the cursor shows the scaling
	///     direction.
	/// </summary>
	protected SelectionHandle CreateHandle(IndicatorDragKind kind, int index, float size, float cornerRadius = 0f)
	{
		var borderColor = new Color("#3366ff");
		var fillColor = new Color("#fff");
		return new SelectionHandle(this, kind, index)
		       {
			       BorderBrush = new SolidColorBrush(borderColor.ToWpfColor()),
			       BorderThickness = new Thickness(1.5),
			       Background = new SolidColorBrush(fillColor.ToWpfColor()),
			       CornerRadius = new CornerRadius(cornerRadius),
			       Width = size,
			       Height = size,
			       HorizontalAlignment = HorizontalAlignment.Left,
			       VerticalAlignment = VerticalAlignment.Top,
			       Cursor = CursorFor(kind, index)
		       };
	}

	/// <summary>
	///     The resize cursor pointing where a drag grows the shape: corners with the diagonal of
	///     their anchored arm, edges with the edge's own axis.
	/// </summary>
	private Cursor CursorFor(IndicatorDragKind kind, int index) => kind switch
	                                                          {
		                                                          IndicatorDragKind.ScaleCorner
			                                                          => index is 0 or 2
				                                                             ? ResizeCursor(
					                                                             ResizeCursorDirection.DiagonalNwSe,
					                                                             Cursors.SizeNWSE)
				                                                             : ResizeCursor(
					                                                             ResizeCursorDirection.DiagonalNeSw,
					                                                             Cursors.SizeNESW),
		                                                          IndicatorDragKind.ScaleEdge
			                                                          => index is 0 or 2
				                                                             ? ResizeCursor(
					                                                             ResizeCursorDirection.Vertical,
					                                                             Cursors.SizeNS)
				                                                             : ResizeCursor(
					                                                             ResizeCursorDirection.Horizontal,
					                                                             Cursors.SizeWE),
		                                                          IndicatorDragKind.SnapEndpoint
			                                                          => Cursors.Arrow,
		                                                          IndicatorDragKind.UserSize
			                                                          => Cursors.Arrow,
		                                                          _ => MoveCursor()
	                                                          };

	/// <summary>
	///     The cursor for dragging the shape as a whole: the four-way move arrows.
	/// </summary>
	protected Cursor MoveCursor() => ResizeCursor(ResizeCursorDirection.All, Cursors.SizeAll);

	/// <summary>
	///     The resize cursor from the factory on macOS, falling back to
	///     <paramref name="fallback" /> elsewhere or when the factory offers none.
	/// </summary>
	private Cursor ResizeCursor(ResizeCursorDirection direction, Cursor fallback)
	{
		// Off macOS the factory is never consulted.
		if (!Globals.Platform.Runtime.IsMacOs) return fallback;
		return ResizeCursorFactory.GetCursor(direction, this) ?? fallback;
	}

	protected static void Position(UIElement element, double x, double y) =>
		element.RenderTransform = new TranslateTransform(x, y);

	protected void SetContent(ImmutableArray<IndicatorVisual> content, IScaleTranslateMatrix transform)
	{
		Content = content;
		// ToList runs the lazy projection once, so geometries are not re-transformed on every
		// enumeration.
		Geometries = content.Select(c => c.Geometry.Transform(transform)).ToList();
		// The bounds are the union of all transformed geometries, in the same coordinates as the
		// transform's output.
		Bounds = Extent.GetBounds(Geometries.Select(g => g.Bounds));
		RenderTransform = new TranslateTransform(Bounds.X, Bounds.Y);
		Width = Bounds.Width;
		Height = Bounds.Height;
	}

	protected Extent Bounds { get; private set; }

	public ImmutableArray<IndicatorVisual> Content { get; private set; }
}
