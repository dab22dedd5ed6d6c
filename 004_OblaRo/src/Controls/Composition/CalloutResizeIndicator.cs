/*
 * Draws a resize frame around a single callout out of invisible, borderless hit areas: four edge
 * strips and four corner squares, each 11 units thick. The constructor builds and adds all eight
 * handles, then Relayout sizes and places them from the current Bounds. WithTransform rebuilds the
 * frame under a new transform, and CanUpdateTo accepts only the same single visual.
 */
using System.Collections.Immutable;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

public sealed class CalloutResizeIndicator : SelectionIndicator
{
	const float Pad = EdgeThickness;

	/// <summary>
	/// Thickness of each edge strip and corner square, and the margin Relayout adds around the
	/// bounds on every side.
	/// </summary>
	const float EdgeThickness = 11;


	public CalloutResizeIndicator(
	    ImmutableArray<IndicatorVisual> content,
	    IScaleTranslateMatrix transform)
	    : base(content, transform)
	{
		// Edge indices 0 to 3 run top, right, bottom, left; the corner indices below run top-left,
		// top-right, bottom-right, bottom-left.
		_handleT = CreateEdgeHandle(0);
		_handleR = CreateEdgeHandle(1);
		_handleB = CreateEdgeHandle(2);
		_handleL = CreateEdgeHandle(3);

		Children.Add(_handleT);
		Children.Add(_handleR);
		Children.Add(_handleB);
		Children.Add(_handleL);

		_handleTL = CreateInvisibleHandle(IndicatorDragKind.VertexHandle, 0, EdgeThickness);
		_handleTR = CreateInvisibleHandle(IndicatorDragKind.VertexHandle, 1, EdgeThickness);
		_handleBR = CreateInvisibleHandle(IndicatorDragKind.VertexHandle, 2, EdgeThickness);
		_handleBL = CreateInvisibleHandle(IndicatorDragKind.VertexHandle, 3, EdgeThickness);

		Children.Add(_handleTL);
		Children.Add(_handleTR);
		Children.Add(_handleBR);
		Children.Add(_handleBL);

		// Runs last because it sizes and places the handles created above.
		Relayout();
	}

	readonly SelectionHandle _handleT;

	readonly SelectionHandle _handleR;

	readonly SelectionHandle _handleB;

	readonly SelectionHandle _handleL;

	readonly SelectionHandle _handleTL;

	readonly SelectionHandle _handleTR;

	readonly SelectionHandle _handleBR;

	readonly SelectionHandle _handleBL;



	SelectionHandle CreateEdgeHandle(int index)
	{
		return CreateInvisibleHandle(IndicatorDragKind.EdgeHandle, index, EdgeThickness);
	}

	SelectionHandle CreateInvisibleHandle(IndicatorDragKind kind, int index, float size)
	{
		var handle = CreateHandle(kind, index, size, 0);
		// A Transparent background, unlike a null one, keeps the handle hit-testable in WPF while
		// drawing nothing.
		handle.Background = System.Windows.Media.Brushes.Transparent;
		handle.BorderBrush = null;
		return handle;
	}

	public override Indicator WithTransform(IScaleTranslateMatrix transform)
	{
		// Keeps the current content and copies the existing handlers onto the new instance.
		return CopyHandlersTo(new CalloutResizeIndicator(Content, transform));
	}

	public override bool CanUpdateTo(ImmutableArray<IndicatorVisual> content)
	{
		// Empty or default current content, or any count other than one, yields false.
		if (content.Length == 1 && !Content.IsDefaultOrEmpty)
		{
			return content[0].Visual.Id == Content[0].Visual.Id;
		}
		return false;
	}

	protected override void Relayout()
	{
		// Negative sizes clamp to zero. For example, Bounds of 100 by 50 at (20, 30) give a 122 by
		// 72 indicator placed at (9, 19).
		float width = System.Math.Max(0, Bounds.Width);
		float height = System.Math.Max(0, Bounds.Height);

		RenderTransform = new System.Windows.Media.TranslateTransform(Bounds.X - EdgeThickness, Bounds.Y - EdgeThickness);
		Width = width + EdgeThickness * 2;
		Height = height + EdgeThickness * 2;

		_handleT.Width = width;
		_handleT.Height = EdgeThickness;
		_handleB.Width = width;
		_handleB.Height = EdgeThickness;
		_handleL.Width = EdgeThickness;
		_handleL.Height = height;
		_handleR.Width = EdgeThickness;
		_handleR.Height = height;

		Position(_handleT, EdgeThickness, EdgeThickness / 2);
		Position(_handleB, EdgeThickness, EdgeThickness + height - EdgeThickness / 2);
		Position(_handleL, EdgeThickness / 2, EdgeThickness);
		Position(_handleR, EdgeThickness + width - EdgeThickness / 2, EdgeThickness);

		Position(_handleTL, EdgeThickness / 2, EdgeThickness / 2);
		Position(_handleTR, EdgeThickness + width + HandleOffsetVertex, EdgeThickness / 2);
		Position(_handleBL, EdgeThickness / 2, EdgeThickness + height + HandleOffsetVertex);
		Position(_handleBR, EdgeThickness + width + HandleOffsetVertex, EdgeThickness + height + HandleOffsetVertex);
	}
}
