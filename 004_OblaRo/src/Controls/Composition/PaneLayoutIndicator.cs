/*
 * Draws the editing chrome around a single pane: a translucent ghost over the pane, a dashed
 * outline, invisible strips straddling each border, and visible handles at the edge midpoints and
 * corners. The constructor creates every child once, in stacking order, and then calls Relayout.
 * Relayout sizes the indicator to the pane's Bounds plus Pad on every side, shifts it so its local
 * origin sits Pad above and left of the pane, and places each child in those local coordinates.
 * WithTransform rebuilds the indicator for a new transform, and pressing Escape raises
 * ExitRequested.
 */
using System;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Presentation.Commands;
using OblaRo.Spatial;
using Color = OblaRo.Graphics.Color;
using Point = OblaRo.Spatial.Point;
using Rectangle = OblaRo.Graphics.Geometry.Rectangle;

namespace OblaRo.Controls.Composition;

/// <summary>
///   The bespoke affordance shown while a pane is laid out, sized to the pane itself.
/// </summary>
public sealed class PaneLayoutIndicator : SelectionIndicator
{
    // How far the chrome sits outside the pane it wraps.
    private const float Pad = 11f;

    // The thick, invisible edge-drag strips straddling the border.
    private const float BandThickness = 11f;

    /// <summary>
    /// Raised when Escape is pressed; WithTransform carries its subscribers over to the rebuilt
    /// copy.
    /// </summary>
    public event EventHandler ExitRequested;

    private readonly SelectionHandle _ghost;
    private readonly Path _outline;

    private readonly SelectionHandle _bandT, _bandR, _bandB, _bandL; // edge drags

    private readonly SelectionHandle _handleTL, _handleTR, _handleBR, _handleBL; // vertices
    private readonly SelectionHandle _handleT, _handleR, _handleB, _handleL; // edges

    public PaneLayoutIndicator(ImmutableArray<IndicatorVisual> content,
        PaneIndicatorAppearance appearance, IScaleTranslateMatrix transform) : base(content, transform)
    {
        Appearance = appearance;
        // Keyboard input only reaches a focusable WPF element, so without this OnKeyDown never
        // sees Escape.
        Focusable = true;

        // Falls back to a fixed colour when no appearance or colour is given; the stroke thickness
        // is held at a minimum of 2.
        var outline = appearance?.Color ?? new Color("#3fff");
        var thickness = Math.Max(2f, appearance?.Thickness ?? 2f);

        // The Pad size is only a starting value, because Relayout resizes the ghost to the pane's
        // width and height.
        _ghost = CreateHandle(IndicatorDragKind.LayoutScale, -1, size: Pad);
        _ghost.Background = new SolidColorBrush(new Color("#30D3D3D3").ToWpfColor());
        _ghost.BorderBrush = null;
        Children.Add(_ghost);

        // Hit testing is off so the outline never blocks the handles beneath it.
        _outline = new Path { Stroke = new SolidColorBrush(outline.ToWpfColor()), StrokeThickness = thickness, StrokeDashArray = [4, 3], StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        Children.Add(_outline);

        // Invisible edge strips – separate from the cursor-bearing handles.
        _bandT = CreateBand(PaneEdge.Above); _bandR = CreateBand(PaneEdge.Right); _bandB = CreateBand(PaneEdge.Below); _bandL = CreateBand(PaneEdge.Left);
        // WPF draws later children on top and hit-tests them first, so the bands beat the ghost
        // near the border and the handles added below beat the bands.
        Children.Add(_bandT); Children.Add(_bandR); Children.Add(_bandB); Children.Add(_bandL);

        _handleT = CreatePaneHandle(IndicatorDragKind.LayoutEdge, (int)PaneEdge.Above, 8, outline);
        _handleR = CreatePaneHandle(IndicatorDragKind.LayoutEdge, (int)PaneEdge.Right, 8, outline);
        _handleB = CreatePaneHandle(IndicatorDragKind.LayoutEdge, (int)PaneEdge.Below, 8, outline);
        _handleL = CreatePaneHandle(IndicatorDragKind.LayoutEdge, (int)PaneEdge.Left, 8, outline);
        Children.Add(_handleT); Children.Add(_handleR); Children.Add(_handleB); Children.Add(_handleL);

        _handleTL = CreatePaneHandle(IndicatorDragKind.LayoutVertex, (int)PaneVertex.TopLeft, Pad, outline);
        _handleTR = CreatePaneHandle(IndicatorDragKind.LayoutVertex, (int)PaneVertex.TopRight, Pad, outline);
        _handleBR = CreatePaneHandle(IndicatorDragKind.LayoutVertex, (int)PaneVertex.BottomRight, Pad, outline);
        _handleBL = CreatePaneHandle(IndicatorDragKind.LayoutVertex, (int)PaneVertex.BottomLeft, Pad, outline);
        Children.Add(_handleTL); Children.Add(_handleTR); Children.Add(_handleBR); Children.Add(_handleBL);

        Relayout();
    }

    public PaneIndicatorAppearance Appearance { get; }

    private SelectionHandle CreateBand(PaneEdge edge)
    {
        var b = CreateHandle(IndicatorDragKind.LayoutEdge, (int)edge, size: BandThickness);
        // A transparent background, unlike a null one, still receives WPF hit tests, so the strip
        // stays draggable while invisible.
        b.Background = Brushes.Transparent; 
        b.BorderBrush = null;
        return b;
    }

    private SelectionHandle CreatePaneHandle(IndicatorDragKind kind, int index, float size, Color borderColor)
    {
        var cornerRounding = kind == IndicatorDragKind.LayoutVertex ? 1.5f : 0f;
        var handle = CreateHandle(kind, index, size, cornerRounding);
        handle.BorderBrush = new SolidColorBrush(borderColor.ToWpfColor());

        return handle;
    }

    public override Indicator WithTransform(IScaleTranslateMatrix transform)
    {
        // The new indicator runs its own constructor, so it is already laid out when returned.
        var copy = (PaneLayoutIndicator)CopyHandlersTo(new PaneLayoutIndicator(Content, Appearance, transform));
        
        // Inside the class this copies the delegate list, so listeners of the old indicator also
        // hear exits from the copy.
        copy.ExitRequested = ExitRequested;
        return copy;
    }

    // Updatable for this pane's indicator (same visual), replaced otherwise.
    public override bool CanUpdateTo(ImmutableArray<IndicatorVisual> content)
        => content.Length == 1 && !Content.IsDefaultOrEmpty && content[0].Visual.Id == Content[0].Visual.Id;

    // Escape exits layout mode.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ExitRequested?.Invoke(this, EventArgs.Empty);
            // Marking the key handled stops further routing, and the return skips the base
            // handling.
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    // The ghost and border are anchored to the pane's Bounds.
    protected override void Relayout()
    {
        // Negative sizes are clamped to zero so no child gets a negative Width or Height.
        var width = Math.Max(0f, Bounds.Width);
        var height = Math.Max(0f, Bounds.Height);

        // Example: Bounds (20,30) sized 100×50 gives a translation of (9,19) and an indicator of
        // 122×72.
        RenderTransform = new TranslateTransform(Bounds.X - Pad, Bounds.Y - Pad);
        
        Width = width + Pad * 2f;
        Height = height + Pad * 2f;

        // This origin equals the translation above.
        var origin = new Point(Bounds.X - Pad, Bounds.Y - Pad);
        
        _outline.Data = IndicatorGeometry.Combine(OblaRo.Extensions.EnumerableExtensions.Yield(new Rectangle(Bounds)), origin);

        _ghost.Width = width;
        _ghost.Height = height;
        Position(_ghost, Pad, Pad);

        const float n = BandThickness;

        _bandT.Width = width; _bandT.Height = n;
        _bandB.Width = width; _bandB.Height = n;
        _bandL.Width = n; _bandL.Height = height;
        _bandR.Width = n; _bandR.Height = height;

        // Offsetting by Pad/2 centres each 11-wide strip on its border; in the 100×50 example the
        // top strip spans y 5.5–16.5 around the edge at y 11.
        Position(_bandT, Pad, Pad / 2);
        Position(_bandB, Pad, Pad + height - Pad / 2);
        Position(_bandL, Pad / 2, Pad);
        Position(_bandR, Pad + width - Pad / 2, Pad);

        const float e = 8;
        // Each 8-wide edge handle is centred on its edge midpoint; the top one spans x 57–65 and y
        // 7–15, centred at (61,11).
        Position(_handleT, Pad + width / 2 - e / 2, Pad - 4);
        Position(_handleR, Pad + width - 4, Pad + height / 2 - e / 2);
        Position(_handleB, Pad + width / 2 - e / 2, Pad + height - 4);
        Position(_handleL, Pad - 4, Pad + height / 2 - e / 2);

        // The Pad-sized corner handle at (5.5,5.5) is centred on the pane's top-left corner at
        // (11,11).
        Position(_handleTL, Pad / 2, Pad / 2);
        Position(_handleTR, Pad + width + HandleOffsetVertex, Pad / 2);
        Position(_handleBL, Pad / 2, Pad + height + HandleOffsetVertex);
        Position(_handleBR, Pad + width + HandleOffsetVertex, Pad + height + HandleOffsetVertex);
    }
}
