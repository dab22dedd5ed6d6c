/*
 * Animates a canvas drawing's visibility and layout through two property animations that share one
 * target. Binding a timeline hands it to both animations after the base binding. Unbinding gives
 * each animation its own new Timeline. Layout defaults to DrawingLayout and visibility to
 * DrawingVisibility. The generic subclass only narrows Target to T.
 */
namespace OblaRo.Drawing.Animation;

public class DrawingAnimation<T> : DrawingAnimation where T:CanvasDrawing
{
    #region Public Properties

    /// <summary>
    /// The cast holds because every constructor of this class accepts only a T.
    /// </summary>
    public new T Target => (T)base.Target;

    #endregion
    
    #region Constructors

    public DrawingAnimation(T target)
        : this(target, AnimatableProperty.DrawingLayout)
    {
    }

    public DrawingAnimation(T target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty)
        : this(target, layoutProperty, AnimatableProperty.DrawingVisibility)
    {
    }

    public DrawingAnimation(T target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty, AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>> visibilityProperty) : base(target, layoutProperty, visibilityProperty)
    {
    }

    #endregion
}

public class DrawingAnimation : Animation
{
    #region Private Methods
    
    /// <summary>
    /// The base class binds first, then both property animations are driven by the same timeline.
    /// </summary>
    protected override void BindTimeline(ITimeline timeline)
    {
        base.BindTimeline(timeline);

        VisibilityAnimation.Timeline = timeline;
        LayoutAnimation.Timeline     = timeline;
    }

    protected override void UnbindTimeline(ITimeline timeline)
    {
        base.UnbindTimeline(timeline);

        // Each animation gets a separate new Timeline, so neither keeps a link to the unbound
        // timeline.
        VisibilityAnimation.Timeline = new Timeline();
        LayoutAnimation.Timeline     = new Timeline();
    }

    #endregion
    #region Public Properties

    public CanvasDrawing Target { get; }

    public IPropertyAnimation<CanvasDrawing, IBoxed<bool>> VisibilityAnimation { get; }

    public IPropertyAnimation<CanvasDrawing, Layout> LayoutAnimation { get; }
    
    #endregion

    #region Constructors

    public DrawingAnimation(CanvasDrawing target)
        : this(target, AnimatableProperty.DrawingLayout)
    {
    }

    public DrawingAnimation(CanvasDrawing target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty)
        : this(target, layoutProperty, AnimatableProperty.DrawingVisibility)
    {
    }

    public DrawingAnimation(
        CanvasDrawing                                target,
        AnimatablePropertyBase<CanvasDrawing, Layout>       layoutProperty,
        AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>> visibilityProperty)
    {
        // Both animations are created from their properties, then pointed at the same target.
        VisibilityAnimation    = PropertyAnimation.Create(visibilityProperty);
        LayoutAnimation        = PropertyAnimation.Create(layoutProperty);
        VisibilityAnimation.Target = target;
        LayoutAnimation.Target     = target;
        Target                     = target;
    }

    #endregion
}
