/*
 * Adds to IAnnotatedDrawing a flag for whether a parent annotation is allowed.
 */
namespace OblaRo.Drawing.Annotations;

public interface IAnnotationDrawing :
    IAnnotatedDrawing
{
    #region Properties

    bool CanHaveParentAnnotation { get; }

    #endregion
}
