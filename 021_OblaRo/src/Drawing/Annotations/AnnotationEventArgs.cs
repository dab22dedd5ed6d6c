/*
 * Event data carrying either a single Annotation or a read-only array of them.
 */
using OblaRo.Collections;

namespace OblaRo.Drawing.Annotations;

public class AnnotationEventArgs : ItemsEventArgs<Annotation>
{
    public AnnotationEventArgs(Annotation item)
        : base(item)
    {
    }

    public AnnotationEventArgs(IReadOnlyArray<Annotation> items)
        : base(items)
    {
    }
}
