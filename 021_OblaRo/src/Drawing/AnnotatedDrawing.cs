namespace OblaRo.Drawing
{
    using Annotations;
    using OblaRo.Models;
    using Shapes;

    /// <summary>
    /// Provides the base class for drawings that may have annotation children.
    /// </summary>
    public abstract class AnnotatedDrawing : CanvasDrawing
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnnotatedDrawing"/> class.
        /// </summary>
        /// <param name="style">The <see cref="Style"/> for the drawing.</param>
        protected AnnotatedDrawing(Style style) : base(style)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnnotatedDrawing"/> class.
        /// </summary>
        /// <param name="style">The <see cref="Style"/> for the drawing.</param>
        /// <param name="shape">The shape of the drawing.</param>
        protected AnnotatedDrawing(Style style, Shape shape) : base(style, shape)
        {
        }

        /// <summary>
        /// Gets the <see cref="AnnotationList"/> for the drawing.
        /// </summary>
        public new AnnotationList Children => (AnnotationList)base.Children;

        /// <summary>
        /// Gets a value indicating whether the drawing can have annotation children.
        /// </summary>
        public virtual bool CanHaveChildAnnotations { get; } = true;

        /// <summary>
        /// Determines whether the <see cref="Annotation"/> can be added as a child of the drawing.
        /// </summary>
        /// <param name="annotation">The <see cref="Annotation"/>.</param>
        /// <returns>True if the annotation can be a child, false otherwise.</returns>
        public virtual bool CanHaveAnnotation(Annotation annotation)
        {
            // The base rule ignores which annotation is offered. Overrides such as
            // AudiovisualDrawing refuse particular types and fall back here for the rest.
            return CanHaveChildAnnotations;
        }

        /// <summary>
        /// Creates an <see cref="Annotation"/> with properties copied from itself where applicable.
        /// </summary>
        /// <typeparam name="TAnnotation">The type of <see cref="Annotation"/> to create.</typeparam>
        /// <returns>A <typeparamref name="TAnnotation"/> with properties copied from itself where applicable.</returns>
        public TAnnotation CreateChild<TAnnotation>() where TAnnotation : Annotation, new()
        {
            var annotation = new TAnnotation();
            
            // Only AnnotatedAnnotation children take a fill from the parent. Other annotation
            // types come back with the style their constructor gave them.
            if (annotation is AnnotatedAnnotation)
            {
                if (annotation.Style is FilledStyle fillable)
                {
                    // Only a MediaBrush fill is carried over. With any other brush, or no fill,
                    // the new annotation keeps its own fill.
                    if (this.GetFill() is MediaBrush mediaBrush)
                    {
                        fillable.Fill = mediaBrush.Clone(false);
                    }
                }
            }

            return annotation;
        }

        /// <summary>
        /// Creates a new, empty <see cref="DrawingChildList"/> appropriate for
        /// this drawing class.
        /// </summary>
        /// <returns>The child list.</returns>
        protected sealed override DrawingChildList CreateChildList()
        {
            // Sealed so every annotated drawing gets an AnnotationList. Children casts
            // base.Children to AnnotationList, and any other list type would make that cast throw
            // InvalidCastException.
            return new AnnotationList(this);
        }
    }
}
