using System.Collections.Immutable;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Controls.Composition;
using OblaRo.Controls.Drawing;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Graphics.Interaction;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using WPoint = System.Windows.Point;
using WFormattedText = System.Windows.Media.FormattedText;
using WRect = System.Windows.Rect;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;
using Color = OblaRo.Drawing.Color;
using Colors = OblaRo.Drawing.Colors;
using FontFamily = OblaRo.Media.FontFamily;
using MouseButton = System.Windows.Input.MouseButton;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using OblaRo.Controls;

namespace OblaRo.Extensions;

/// <summary>
/// This class defines extension methods for classes defined in PresentationCore and other
/// WPF-dependent assemblies.
/// </summary>
public static class PresentationExtensions
{
    #region Canvases

    /// <summary>
    /// Gets the <see cref="CanvasContainerVisual"/> that displays the <see cref="CanvasList"/>, if
    /// any.
    /// </summary>
    /// <param name="c">
    /// The <see cref="CanvasList"/>.
    /// </param>
    /// <returns>
    /// The <see cref="CanvasContainerVisual"/> that displays the <see cref="CanvasList"/>, if any.
    /// </returns>
    public static CanvasContainerVisual GetCanvasVisual(this ICanvasList c) => (c?.Renderer as IWpfCanvasRenderer)?.Visual;

    #endregion

    #region Coordinates

    /// <summary>
    /// Converts a size specified in screen coordinates to the specified visual's coordinate system.
    /// </summary>
    /// <param name="size">
    /// The size, in screen coordinates.
    /// </param>
    /// <param name="relativeTo">
    /// The visual providing the coordinate space.
    /// </param>
    /// <returns>
    /// The size, in the visual's coordinate space.
    /// </returns>
    public static Size
        FromScreenSize(this Size size,
                       Visual relativeTo)
    {
        // Both corners are mapped and then subtracted, so the visual's offset cancels and only
        // scale, rotation and flip remain. For example, a visual drawn at twice its size turns a
        // 16x16 screen size into 8x8. PointFromScreen throws InvalidOperationException when the
        // visual has no presentation source.
        var delta = relativeTo.PointFromScreen(new WPoint(0, 0)) -
            relativeTo.PointFromScreen(new WPoint(size.Width, size.Height));
        // The delta is origin minus corner, so it is negated to get corner minus origin. A flipped
        // or rotated visual can still give negative components.
        return new Size((float)-delta.X, (float)-delta.Y);
    }

    /// <summary>
    /// Converts a size specified in the specified visual's coordinte system to screen coordinates.
    /// </summary>
    /// <param name="size">
    /// The size, in the visual's coordinate space.
    /// </param>
    /// <param name="relativeTo">
    /// The visual providing the coordinate space.
    /// </param>
    /// <returns>
    /// The size, in screen coordinates.
    /// </returns>
    public static Size
        ToScreenSize(this Size size,
                     Visual relativeTo)
    {
        // Screen coordinates are device pixels. With no other transform, a 10x10 size at 150% DPI
        // becomes 15x15. This throws like FromScreenSize when the visual has no presentation
        // source.
        var delta = relativeTo.PointToScreen(new WPoint(0, 0)) -
            relativeTo.PointToScreen(new WPoint(size.Width, size.Height));
        return new Size((float)-delta.X, (float)-delta.Y);
    }

    #endregion

    #region Mouse Events

    /// <summary>
    /// Converts an input event into an alternative representation.
    /// </summary>
    /// <param name="e">
    /// The WPF representation of the mouse event.
    /// </param>
    /// <param name="el">
    /// The element to which the input action relates.
    /// </param>
    /// <param name="positionTransform">
    /// The transformation to apply to the position to convert it into the desired coordinate
    /// space.
    /// </param>
    /// <returns>
    /// An alternative representation of the input action.
    /// </returns>
    public static WpfMouseAction
        ToMouseAction(this MouseEventArgs e,
                      IInputElement el,
                      ITransform positionTransform = null) => WpfMouseAction.Create(e, el, positionTransform);

    /// <summary>
    /// Converts a WPF pointer event into an OblaRo action.
    /// </summary>
    /// <param name="e">
    /// The WPF representation of the pointer event.
    /// </param>
    /// <param name="el">
    /// The element to which the pointer event relates.
    /// </param>
    /// <param name="positionTransform">
    /// The transformation to apply to the position to convert it into the desired coordinate
    /// space.
    /// </param>
    /// <param name="source">
    /// The session source associated with the input.
    /// </param>
    /// <returns>
    /// An alternative representation of the pointer event.
    /// </returns>
    public static PointerAction
        ToPointerAction(this MouseEventArgs e,
                        IInputElement el,
                        ITransform positionTransform = null,
                        Id<InteractionSource>? source = null)
    {
        // These flags report every button held at the time of the event, regardless of which
        // button caused it.
        var primary = e.LeftButton == MouseButtonState.Pressed;
        var middle = e.MiddleButton == MouseButtonState.Pressed;
        var secondary = e.RightButton == MouseButtonState.Pressed;

        var clicks = 0;
        var button = PointerButton.None;

        // Only button events carry ClickCount and ChangedButton. Move and wheel events keep zero
        // clicks and PointerButton.None.
        if (e is MouseButtonEventArgs b)
        {
            clicks = b.ClickCount;

            // XButton1 and XButton2 match no case and leave the button as None.
            switch (b.ChangedButton)
            {
                case MouseButton.Left:
                    button = PointerButton.Primary;
                    break;

                case MouseButton.Right:
                    button = PointerButton.Secondary;
                    break;

                case MouseButton.Middle:
                    button = PointerButton.Middle;
                    break;
            }
        }

        var scroll = Vector.Zero;

        // Only wheel events scroll, and only vertically. The raw WPF delta is kept, so one notch
        // is typically 120 or -120.
        if (e is MouseWheelEventArgs w &&
            w.Delta != 0)
        {
            scroll = new Vector(0, w.Delta);
        }

        // The position is taken relative to el first, and the optional transform is applied after
        // that.
        var position = e.GetPosition(el).ToOblaRoPoint();
        if (positionTransform != null)
        {
            position = position.Transform(positionTransform);
        }

        // Process Key State
        var reset = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
                    Keyboard.IsKeyDown(Key.LeftCtrl) ||
                    Keyboard.IsKeyDown(Key.RightCtrl);

        // Each modifier counts if either Keyboard.Modifiers or the key state reports it. Control
        // maps to Reset and Precise, Shift to ReverseTransition and Local, Alt to Constrain.
        var constrain = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ||
                        Keyboard.IsKeyDown(Key.LeftAlt) ||
                        Keyboard.IsKeyDown(Key.RightAlt);

        var alternate = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ||
                        Keyboard.IsKeyDown(Key.LeftShift) ||
                        Keyboard.IsKeyDown(Key.RightShift);

        // A null PanChord.Probe counts as not pressed, so only Space can request Pan then.
        var space = Keyboard.IsKeyDown(Key.Space) || (PanChord.Probe?.Invoke() == true);

        // The list stays null when no modifier is held, which yields an empty array. Modifiers are
        // appended in the order Control, Shift, Alt, Pan.
        List<PointerActionModifier> modifiers = null;

        if (reset)
        {
            modifiers ??= [];
            modifiers.Add(PointerActionModifier.Reset);
            modifiers.Add(PointerActionModifier.Precise);
        }

        if (alternate)
        {
            modifiers ??= [];
            modifiers.Add(PointerActionModifier.ReverseTransition);
            modifiers.Add(PointerActionModifier.Local);
        }

        if (constrain)
        {
            modifiers ??= [];
            modifiers.Add(PointerActionModifier.Constrain);
        }

        if (space)
        {
            modifiers ??= [];
            modifiers.Add(PointerActionModifier.Pan);
        }

        modifiers?.Dedupe();

        // Source is null unless the caller supplies one.
        return new PointerAction(position, primary, middle, secondary, button, clicks, scroll, modifiers?.ToImmutableArray() ?? ImmutableArray<PointerActionModifier>.Empty)
                   { Source = source }
    ;
    }

    #endregion

    #region Item Visuals

    /// <summary>
    /// Locates the first child visual associated with the specified canvas drawing.
    /// </summary>
    /// <param name="v">
    /// The <see cref="CanvasVisual"/> whose child visuals should be searched.
    /// </param>
    /// <param name="item">
    /// The canvas drawing whose associated visual should be located.
    /// </param>
    /// <param name="useEquivalency">
    /// Whether to search by equivalency instead of by reference.
    /// </param>
    /// <returns>
    /// The child <see cref="ItemVisual{TItem}"/> associated with the specified canvas drawing, if
    /// any; <see langword="null"/> otherwise.
    /// </returns>
    public static ItemVisual<CanvasDrawing>
        FindFirstChild(this CanvasVisual v,
                       CanvasDrawing item,
                       bool useEquivalency = false) => v.FindFirstChild<ItemVisual<CanvasDrawing>>(item, useEquivalency);

    /// <summary>
    /// Locates the first child visual associated with the specified canvas drawing.
    /// </summary>
    /// <typeparam name="TVisual">
    /// The expected type of child visual.
    /// </typeparam>
    /// <param name="v">
    /// The <see cref="CanvasVisual"/> whose child visuals should be searched.
    /// </param>
    /// <param name="item">
    /// The canvas drawing whose associated visual should be located.
    /// </param>
    /// <param name="useEquivalency">
    /// Whether to search by equivalency instead of by reference.
    /// </param>
    /// <returns>
    /// The child <typeparamref name="TVisual"/> associated with the specified canvas item, if any;
    /// <see langword="null"/> otherwise.
    /// </returns>
    public static TVisual
        FindFirstChild<TVisual>(this CanvasVisual v,
                                CanvasDrawing item,
                                bool useEquivalency = false)
        where TVisual : ItemVisual<CanvasDrawing> => v.Children.OfType<TVisual>()
                                                      .FirstOrDefault(c => useEquivalency
                                                                               ? c.Item.IsEquivalent(item)
                                                                               : c.Item == item)
        ;

    #endregion

    #region Item Visuals : Searching

    /// <summary>
    /// Locates the closest <see langword="enclosing"/> annotated visual associated with the
    /// specified visual.
    /// </summary>
    /// <remarks>
    /// The enclosing annotated visual is the closest parent visual associated with an annotated
    /// drawing that can contain children, or that is <see cref="IInteractiveItem"/> with zooming
    /// enabled.
    /// </remarks>
    /// <param name="p">
    /// The visual whose parent visual should be searched.
    /// </param>
    /// <returns>
    /// The <see cref="CanvasDrawingVisual"/> associated with the nearest
    /// <see langword="enclosing"/> <see cref="AnnotatedDrawing"/>, if any; <see langword="null"/>
    /// otherwise.
    /// </returns>
    public static CanvasDrawingVisual
        FindAnnotatedVisual(this CanvasDrawingVisual p) => p.Item is Canvas or MediaPane or OverlayContainer
                                                               ? null
                                                               : p.FindVisual(
                                                                           i => i.Item.IsInteractive &&
                                                                                (i.Item.CanUserZoom ||
                                                                                 (i.Item as
                                                                                     AnnotatedDrawing)
                                                                                 ?.CanHaveChildAnnotations ==
                                                                                 true)
                                                                         )
        ;

    /// <summary>
    /// Locates the closest <see langword="enclosing"/> pane visual associated with the specified
    /// visual.
    /// </summary>
    /// <remarks>
    /// The enclosing pane visual is the closest parent visual containing a pane.
    /// </remarks>
    /// <param name="p">
    /// The visual whose parent visual should be searched.
    /// </param>
    /// <returns>
    /// The <see cref="CanvasDrawingVisual"/> associated with the nearest
    /// <see langword="enclosing"/> <see cref="MediaPane"/>, if any; <see langword="null"/>
    /// otherwise.
    /// </returns>
    public static CanvasDrawingVisual
        FindPaneVisual(this CanvasDrawingVisual p) => p.FindVisual(i => i.Item is MediaPane);

    /// <summary>
    /// Locates the closest visual matching the specified predicate, searching first the specified
    /// visual and its parents (following annotations to the visuals of their owners) and then its
    /// descendants.
    /// </summary>
    /// <param name="p">
    /// The visual whose parent visual should be searched.
    /// </param>
    /// <param name="predicate">
    /// The predicate to apply.
    /// </param>
    /// <returns>
    /// The <see cref="CanvasDrawingVisual"/> that most closely matches the predicate, if any;
    /// <see langword="null"/> otherwise.
    /// </returns>
    public static CanvasDrawingVisual
        FindVisual(this CanvasDrawingVisual p,
                   Func<CanvasDrawingVisual, bool> predicate)
    {
        // The walk starts at p itself, so p is returned when it already matches.
        var current = p;

        while (current != null)
        {
            if (predicate(current))
            {
                return current;
            }

            // An annotation's visual parent is not its owner. The walk jumps to the owner's
            // visual, found under the nearest Canvas ancestor of p.
            if (current.Item is AnnotationDrawing annotation)
            {
                var canvas = p.FindAncestors<CanvasDrawingVisual>(a => a.Item is Canvas).FirstOrDefault();

                // If there is no Canvas ancestor or no visual for the owner, current becomes null
                // and the upward walk ends.
                current = canvas?.FindDescendants<CanvasDrawingVisual>(a => a.Item == annotation.Owner)
                                 .FirstOrDefault();
            }
            else
            {
                // A parent that is not a CanvasDrawingVisual ends the upward walk.
                current = current.Parent as CanvasDrawingVisual;
            }
        }

        // The descendants of p are searched only when no visual on the upward walk matched.
        return p.FindDescendants(predicate).FirstOrDefault();
    }

    #endregion

    #region Debugging

    /// <summary>
    /// Draws debugging information on the specified drawing context.
    /// </summary>
    /// <param name="context">
    /// The drawing context details.
    /// </param>
    /// <param name="visual">
    /// The drawing visual.
    /// </param>
    /// <param name="message">
    /// The test to be displayed, or <see langword="null" /> if the debug overlay should not include
    /// additional text.
    /// </param>
    [Conditional("DEBUG_OVERLAY")]
    public static void DrawDebugOverlay(this DrawingContext context,
                                        Visual visual,
                                        string message = null)
    {
        // Visuals without a layout size fall back to a 100x100 area.
        var size = visual is FrameworkElement f
                       ? new System.Windows.Size(f.ActualWidth, f.ActualHeight)
                       : new System.Windows.Size(100, 100);

        var control = visual as ItemViewControl<CanvasDrawing>;
        // Bounds are chosen in this order: the control's item bounds, then the owned drawing's
        // source bounds, then the item visual's bounds, then the actual size from the origin.
        var bounds = visual is ItemViewControl<CanvasDrawing>
                         ? control!.Item.Bounds.ToRect()
                         : (visual as OwnedDrawingVisual)?.SourceDrawing?.Bounds ??
                           (visual as ItemVisual<CanvasDrawing>)
                                 ?.Item
                                  ?.Bounds.ToRect() ??
                           new WRect(0, 0, size.Width, size.Height);
        var color = Color.Random(64, 64);

        context.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A,
                                                      color.R,
                                                      color.G,
                                                      color.B
                                                  )),
                              new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1),
                              bounds
        );

        // Converting the text size throws InvalidOperationException for a detached visual. In that
        // case only the rectangle is drawn.
        try
        {
            // This is 16 screen pixels expressed in the visual's space, so the text keeps a
            // constant on-screen height at any zoom.
            var textSize = new Size(16).FromScreenSize(visual).Height;
            var textDpi = visual.GetPixelsPerDip();

            // Prepare large texts
            var largeTexts = new List<WFormattedText>();

            // Item visuals show the hash of their item rather than of the visual.
            if (visual is ItemVisual v)
            {
                AddBoundedText($"0x{v.Item.GetHashCode():X8}", textSize, textDpi, largeTexts);
            }
            else
            {
                AddBoundedText($"0x{visual.GetHashCode():X8}", textSize, textDpi, largeTexts);
            }

            // The timestamp changes on every redraw, which shows when this overlay was last
            // rendered.
            AddBoundedText(DateTime.Now.ToString("H:mm:ss:fff"), textSize, textDpi, largeTexts);

            if (message != null)
            {
                AddBoundedText(message, textSize, textDpi, largeTexts);
            }

            // Each AddBoundedText call inserts at the front, so the list reads message, time,
            // hash. The hash is at the bottom and is the first to be dropped when space runs out.
            DrawBoundedText(context, bounds, largeTexts);
        }
        catch (InvalidOperationException)
        {}
    }

    /// <summary>
    /// Draws debugging information on the specified drawing context.
    /// </summary>
    /// <param name="context">
    /// The drawing context details.
    /// </param>
    /// <param name="bounds">
    /// The visual bounds.
    /// </param>
    /// <param name="messages">
    /// The text to be displayed.
    /// </param>
    [Conditional("DEBUG_OVERLAY")]
    public static void DrawDebugOverlay(this DrawingContext context,
                                        Extent bounds,
                                        params string[] messages)
    {
        var rect = bounds.ToRect();
        var color = Color.Random(32, 32);

        context.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A,
                                                      color.R,
                                                      color.G,
                                                      color.B
                                                  )),
                              new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1),
                              rect
        );

        // Prepare large texts
        var largeTexts = new List<WFormattedText>();

        foreach (var message in messages)
        {
            // With no visual to measure, a fixed size of 12 and 1 pixel per DIP are used. The
            // insert order puts the last message on top.
            AddBoundedText(message, 12, 1, largeTexts);
        }

        DrawBoundedText(context, rect, largeTexts);
    }

    private static void
        AddBoundedText(string text,
                       double size,
                       double dpi,
                       List<WFormattedText> texts)
    {
        var style = new TextStyle { PredominantColor = Colors.White };

        style.Format.FontFamily = FontFamily.SourceSans.PersistedName;
        style.Format.FontSize = (float)size;

        var t = style.Format.FormatText(text, dpi);

        // Inserting at the front reverses the call order, so the text added last is drawn topmost.
        texts.Insert(0, t);
    }

    private static void
        DrawBoundedText(DrawingContext context,
                        WRect bounds,
                        List<WFormattedText> texts)
    {
        var all = new List<WFormattedText>();
        var width = 0d;
        var height = 0d;

        foreach (var t in texts)
        {
            // A line wider than the bounds is skipped on its own, and later lines may still fit.
            if (t.Width > bounds.Width)
            {
                continue;
            }

            // The first line that would overflow the height stops the loop, so every later line is
            // dropped too.
            if (height + t.Height > bounds.Height)
            {
                break;
            }

            height += t.Height;
            width = Math.Max(width, t.Width);

            all.Add(t);
        }

        // The panel is anchored bottom-right with a 2-unit inset. For bounds 0,0,200,100 and text
        // 60 wide by 40 high, its top-left is at 138,58. If no lines fit, it is empty.
        var r = new WRect(bounds.Right - width - 2, bounds.Bottom - height - 2, width, height);

        context.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)128,
                                                                                      0,
                                                                                      0,
                                                                                      0
                                                  )),
                              null,
                              r
        );

        var x = r.Left;
        var y = r.Top;

        foreach (var t in all)
        {
            // Each line is right-aligned within the panel's width.
            context.DrawText(t, new WPoint(x + width - t.Width, y));

            y += t.Height;
        }
    }
    #endregion

    #region Graphics

    /// <summary>
    /// Gets a value indicating whether the drawing has an assigned <see cref="PatternBrush" />.
    /// </summary>
    /// <param name="i">
    /// The instance.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the drawing has an assigned <see cref="PatternBrush" />;
    /// otherwise, <see langword="false"/>.
    /// </returns>
    public static bool HasComplexBrush(this CanvasDrawing i) => i?.GetFill() is PatternBrush || (i?.GetStroke()?.Brush is PatternBrush);

    #endregion

    #region Medias

    /// <summary>
    /// Gets a value indicating whether the drawing has an assigned <see cref="IMedia" /> that has
    /// failed to load or decode.
    /// </summary>
    /// <param name="i">
    /// The instance.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the drawing has an assigned <see cref="IMedia" /> that has failed
    /// to load or decode; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool HasFailedMedia(this CanvasDrawing i) => i is MediaDrawing m
                                                                   ? m.HasFailedMedia
                                                                   : i?.Media?.Status.IsAllFailed() == true;

    #endregion
}
