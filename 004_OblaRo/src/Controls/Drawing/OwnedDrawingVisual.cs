/*
 * Shows one replaceable WPF drawing, optionally with a background brush filling that drawing's
 * bounds. The drawing is held as the only child of a DrawingGroup. Changing Background,
 * SourceDrawing or IsVisible marks the render invalid, and the content is redrawn only on a later
 * Render call. The shorter constructors take the canvas context from a canvas visual, or from an
 * effect renderer's owner.
 */
using System.Windows;
using System.Windows.Media;

namespace OblaRo.Controls.Drawing;

public class OwnedDrawingVisual : OwnedDrawingVisualBase, IHasOwner
{
    private System.Windows.Media.Drawing? _sourceDrawing;
    private Brush? _background;

    public OwnedDrawingVisual(CanvasDrawingVisual owner)
        : this(owner, owner.CanvasContext)
    {
    }

    public OwnedDrawingVisual(EffectRenderer owner)
        : this(owner, owner.Owner.CanvasContext)
    {
    }

    public OwnedDrawingVisual(object owner, OblaRo.Drawing.ICanvasContext canvasContext)
        : base(owner, canvasContext)
    {
        DrawingGroup = new DrawingGroup();
        // Any images in the group scale with high-quality sampling.
        RenderOptions.SetBitmapScalingMode(DrawingGroup, BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// Clears the contents of the visual.
    /// </summary>
    public virtual void Clear()
    {
        Background = null;
        SourceDrawing = null;
    }

    protected override void OnRender()
    {
        // RenderOpen replaces earlier content, so an early return inside the using block leaves
        // the visual empty when hidden or without a source.
        using (var dc = RenderOpen())
        {
            if (!IsVisible)
            {
                return;
            }

            var d = SourceDrawing;
            if (d is null)
            {
                return;
            }

            if (Background is not null)
            {
                // For a source whose bounds span (10,10) to (50,30), this fills a 40 by 20
                // rectangle behind it.
                dc.DrawRectangle(Background, null, d.Bounds);
            }

            dc.DrawDrawing(DrawingGroup);
        }
    }

    protected DrawingGroup DrawingGroup { get; }

    public Brush? Background
    {
        get => _background;
        set
        {
            // If the value is unchanged, the current render stays valid.
            if (!PropertyHelper.Set(ref _background, value))
            {
                return;
            }

            InvalidateRender();
        }
    }

    public System.Windows.Media.Drawing? SourceDrawing
    {
        get => _sourceDrawing;
        set
        {
            if (!PropertyHelper.Set(ref _sourceDrawing, value))
            {
                return;
            }

            // The group holds zero or one child, always the current source.
            DrawingGroup.Children.Clear();
            if (value is not null)
            {
                DrawingGroup.Children.Add(value);
            }
            InvalidateRender();
        }
    }
}
