/*
 * Annotation drawing that redeclares Parent as a settable AnnotatedDrawing and holds an observable
 * list of media effects.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing.Annotations;

public interface IAnnotation :
    IAnnotationDrawing
{
    #region Properties

    new AnnotatedDrawing? Parent { get; set; }

    IObservableList<Effect> MediaEffects { get; }

    #endregion
}
