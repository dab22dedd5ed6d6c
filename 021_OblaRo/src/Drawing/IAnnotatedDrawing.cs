using OblaRo.Drawing.Annotations;

namespace OblaRo.Drawing;

/// <summary>
/// A drawing that can carry annotations as its children; see <see cref="AnnotatedDrawing"/>.
/// </summary>
public interface IAnnotatedDrawing : ICanvasDrawing
{
    bool CanHaveChildAnnotations { get; }

    bool CanHaveAnnotation(Annotation annotation);
}
