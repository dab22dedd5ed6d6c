/*
 * Builds the annotation type hierarchy in layers. Annotation<TSelf, TStyle, TDefaultShape> gives
 * each instance a fresh TStyle, and Annotation<TSelf, TDefaultShape> supplies a default or
 * point-built TDefaultShape. Annotation<TSelf> supplies CloneEmpty by constructing TSelf. The
 * non-generic Annotation sets the interaction flags and display name and owns the media effect
 * list. It accepts only AnnotatedDrawing parents, and it treats annotations as equivalent only
 * when they share an Id.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public abstract class Annotation<TSelf, TStyle, TDefaultShape> : Annotation<TSelf, TDefaultShape>
    where TSelf : Annotation<TSelf, TStyle, TDefaultShape>, new()
    where TStyle : Style, new()
    where TDefaultShape : Shape, new()
{
    protected Annotation()
        : this(new TDefaultShape())
    {
    }

    protected Annotation(IReadOnlyArray<Point> points)
        : base(new TStyle(), Shape.Create<TDefaultShape>(points))
    {
    }

    protected Annotation(Shape shape)
        : base(new TStyle(), shape)
    {
    }

    protected Annotation(TDefaultShape shape)
        : base(new TStyle(), shape)
    {
    }

    /// <summary>
    /// Hides the base Style with the concrete style type; the cast holds as long as base.Style is
    /// still the TStyle handed to the constructor.
    /// </summary>
    public new TStyle Style => (TStyle)base.Style;
}

public abstract class Annotation<TSelf, TDefaultShape> : Annotation<TSelf>
    where TSelf : Annotation<TSelf, TDefaultShape>, new()
    where TDefaultShape : Shape, new()
{
    protected Annotation(Style style)
        : this(style, new TDefaultShape())
    {
    }

    protected Annotation(Style style, IReadOnlyArray<Point> points)
        : base(style, Shape.Create<TDefaultShape>(points))
    {
    }

    protected Annotation(Style style, Shape shape)
        : base(style, shape)
    {
    }

    protected Annotation(Style style, TDefaultShape shape)
        : base(style, shape)
    {
    }
}

public abstract class Annotation<TSelf> : Annotation
    where TSelf : Annotation<TSelf>, new()
{
    protected Annotation(Style style, Shape shape)
        : base(style, shape)
    {
    }

    /// <summary>
    /// Returns a blank instance of the concrete type through the parameterless constructor that the
    /// new() constraint requires.
    /// </summary>
    public override CanvasDrawing CloneEmpty()
    {
        return new TSelf();
    }
}

public abstract class Annotation : AnnotationDrawingBase,
    IAnnotation
{
    protected Annotation(Style style, Shape? shape = null)
        : base(style, shape)
    {
        // The display name is the type name without a trailing "Annotation", so TextAnnotation
        // becomes Text; a name without that suffix is kept whole.
        string typeName = GetType().Name;
        if (typeName.EndsWith("Annotation"))
            typeName = typeName.Substring(0, typeName.Length - "Annotation".Length);

        CanUserArrange = true;
        CanUserSelect = true;
        CanUserDrag = true;
        DisplayName = typeName;

        // The list is created per instance and holds this annotation so it can stamp added effects
        // with its Id.
        MediaEffectsInternal = new MediaEffectList(this);
    }

    public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);
        if (destination is Annotation annotation)
        {
            // The destination's media effects are replaced, not merged: with deepCopy each effect
            // is cloned, otherwise the same Effect instances end up in both lists.
            annotation.MediaEffects.SetItems(deepCopy ? MediaEffects.ReadOnly.SelectClonesToReadOnly(true) : MediaEffects.ReadOnly, CancellationToken.None);
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        if (other is not Annotation otherAnnotation)
        {
            return false;
        }

        // Beyond base equivalence the Ids must match, so a copy that was given a new Id is not
        // equivalent to its source.
        return Id == otherAnnotation.Id;
    }

    protected virtual void BindParent(AnnotatedDrawing parent)
    {
        base.BindParent(parent);
    }

    protected virtual void UnbindParent(AnnotatedDrawing parent)
    {
        base.UnbindParent(parent);
    }

    /// <summary>
    /// The sealed CanvasDrawing overloads check that the parent is an AnnotatedDrawing, then
    /// forward to the typed virtual overloads, which are the ones subclasses override.
    /// </summary>
    protected sealed override void BindParent(CanvasDrawing parent)
    {
        Guard.IsOfType<AnnotatedDrawing>(parent);
        BindParent((AnnotatedDrawing)parent);
    }

    protected sealed override void UnbindParent(CanvasDrawing parent)
    {
        Guard.IsOfType<AnnotatedDrawing>(parent);
        UnbindParent((AnnotatedDrawing)parent);
    }

    protected override void OnShapeChanging()
    {
        base.OnShapeChanging();
        Shape shape = Shape;

        // Resizing is offered only for interactive rectangular shapes; vertex editing only for
        // interactive Line or FreeformShape shapes.
        CanUserResize = IsInteractive && shape.IsRectangular;
        CanUserEditVertices = IsInteractive && (shape is Line or FreeformShape);
    }

    private MediaEffectList MediaEffectsInternal { get; set; }

    /// <summary>
    /// Represents the parent drawing associated with the current instance.
    /// </summary>
    /// <remarks>
    /// The <see cref="Parent"/> property is a reference to an <see cref="AnnotatedDrawing"/> object. It provides access to the parent object in the hierarchy.
    /// To assign a new parent, set the <see cref="Parent"/> property. To remove the parent, set the <see cref="Parent"/> property to null.
    /// </remarks>
    public new AnnotatedDrawing? Parent
    {
        get
        {
            CanvasDrawing? annotatedDrawing = base.Parent;
            if (annotatedDrawing is null)
            {
                return null;
            }

            Guard.IsOfType<AnnotatedDrawing>(annotatedDrawing);
            return (AnnotatedDrawing)annotatedDrawing;
        }
        set => base.Parent = value;
    }

    /// <summary>
    /// Gets the list of media effects.
    /// </summary>
    /// <remarks>
    /// The list is an observable list and allows changes to be observed.
    /// To modify the list, use the methods provided by the observable list.
    /// </remarks>
    public IObservableList<Effect> MediaEffects => MediaEffectsInternal;

    private class MediaEffectList : ObservableList<Effect>
    {
        public MediaEffectList(Annotation owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// OwnerId is set to the owner's Id before the base handler runs, so anything the base
        /// handler does already sees the new owner.
        /// </summary>
        protected override void OnCollectionChanged(ICollectionChanges<Effect> changes)
        {
            foreach (Effect addedEffect in changes.Added)
            {
                addedEffect.OwnerId = Owner.Id;
            }

            base.OnCollectionChanged(changes);
        }

        public Annotation Owner { get; }
    }
}
