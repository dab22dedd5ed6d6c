using System.Windows;
using System.Windows.Media;
using OblaRo.Drawing;

namespace OblaRo.Controls.Drawing;

/// <summary>
/// Provides an owned visual for drawing content on a canvas using WPF drawing primitives.
/// </summary>
/// <remarks>
///   <para>This type inherits from the <see cref="DrawingVisual"/> to allow drawing of 
///   vector-based content within a WPF application. The visual must have an owner specified.</para>
/// </remarks>
public abstract class OwnedDrawingVisualBase : DrawingVisual, IHasOwner
{
    private bool _isRenderValid;
    /// <summary>
    /// New visuals are visible by default.
    /// </summary>
    private bool _isVisible = true;

    public OwnedDrawingVisualBase(object owner, ICanvasContext canvasContext)
    {
        Owner = owner;
        CanvasContext = canvasContext;
    }

    /// <summary>
    /// Called when the part is attached to the visual tree.
    /// </summary>
    public virtual void OnAttached()
    {
    }

    /// <summary>
    /// Called when the part is removed from the visual tree.
    /// </summary>
    public virtual void OnDetached()
    {
    }

    /// <summary>
    /// Invalidates the rendering of the part.
    /// </summary>
    public void InvalidateRender()
    {
        // This only marks the render stale, and nothing is redrawn until Render is called.
        IsRenderValid = false;
    }

    /// <summary>
    /// Renders the part.
    /// </summary>
    public void Render()
    {
        // It is important that we don't overwrite a valid render.
        if (IsRenderValid)
        {
            return;
        }

        var source = PresentationSource.FromVisual(this);
        if (source is null)
        {
            // If we don't have a source, the visual hasn't been attached to the visual tree yet.
            // We cannot render until it is attached.
            return;
        }

        OnRender();
        // The render is marked valid only after OnRender runs, so an unattached visual stays
        // invalid and a later Render call retries.
        IsRenderValid = true;
    }

    /// <summary>
    /// This draws nothing by default, and subclasses put their content here.
    /// </summary>
    protected virtual void OnRender()
    {
    }

    /// <summary>
    /// Gets or sets a value indicating whether the rendering of this part is valid.
    /// </summary>
    /// <remarks>An invalid render means that it needs rendering again before the content can be updated.</remarks>
    protected bool IsRenderValid
    {
        get => _isRenderValid;
        set => PropertyHelper.Set(ref _isRenderValid, value);
    }

    protected ICanvasContext CanvasContext { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // Changing visibility invalidates the render, and the caller still has to call Render
            // to apply it.
            if (!PropertyHelper.Set(ref _isVisible, value))
            {
                return;
            }

            InvalidateRender();
        }
    }

    public object Owner { get; }
}
