/*
 * Defaults the shape to a Rectangle and accepts only annotations that allow an annotation parent.
 */
using OblaRo.Drawing.Shapes;

namespace OblaRo.Drawing.Annotations;

public abstract class AnnotationDrawingBase : 
    AnnotatedDrawing,
    IAnnotationDrawing
{
    public virtual bool CanHaveParentAnnotation { get; } = true;

    protected AnnotationDrawingBase(Style style, Shape? shape = null)
        : base(style, shape ?? new Rectangle())
    {
    }

    public override bool CanHaveAnnotation(Annotation annotation)
    {
        return base.CanHaveAnnotation(annotation) && annotation.CanHaveParentAnnotation;
    }

    /// <summary>
    /// Has no setter and is not assigned here, so it reads false unless a subclass overrides it.
    /// </summary>
    public override bool CanHaveChildAnnotations { get; }
}
