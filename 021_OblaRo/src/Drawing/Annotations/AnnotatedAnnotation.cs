/*
 * Annotation base with one extra flag, IsSyncingAnnotationsWithMedia, which is set through
 * Notifier.SetProperty. CopyTo first runs the Annotation copy. It then copies the flag only when
 * the destination is also an AnnotatedAnnotation, so other destinations get just the base copy.
 */
using OblaRo.Drawing.Shapes;

namespace OblaRo.Drawing.Annotations;

public abstract class AnnotatedAnnotation : Annotation
{
    private bool _isSyncingAnnotationsWithMedia;

    protected AnnotatedAnnotation(Style style, Shape shape)
        : base(style, shape)
    {
    }

    public bool IsSyncingAnnotationsWithMedia
    {
        get => _isSyncingAnnotationsWithMedia;
        set => Notifier.SetProperty(ref _isSyncingAnnotationsWithMedia, value);
    }

    public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);
        if (destination is AnnotatedAnnotation annotatedAnnotation)
        {
            annotatedAnnotation.IsSyncingAnnotationsWithMedia = IsSyncingAnnotationsWithMedia;
        }
    }
}
