/*
 * A drawing owned by an Annotation, with a FilledStyle, a CanHaveChildAnnotations flag fixed at
 * construction and the owner's display name copied when constructed. Clones keep the owner or take
 * a new one, layout constraints come from the owner's transforms, and IsInteractionIgnored can
 * switch hit testing off.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class AnnotationDrawing : 
    AnnotationDrawingBase,
    IHasOwner<Annotation>
{
    private bool _isInteractionIgnored;

    public AnnotationDrawing(bool canHaveChildAnnotations, Annotation owner)
        : base(new FilledStyle())
    {
        CanHaveChildAnnotations = canHaveChildAnnotations;
        Owner = owner;
        DisplayName = Owner.DisplayName;
    }

    public AnnotationDrawing(Shape shape, bool canHaveChildAnnotations, Annotation owner)
        : base(new FilledStyle(), shape)
    {
        CanHaveChildAnnotations = canHaveChildAnnotations;
        Owner = owner;
        DisplayName = Owner.DisplayName;
    }

    public Annotation Owner { get; }

    object IHasOwner.Owner => Owner;

    public bool IsInteractionIgnored
    {
        get => _isInteractionIgnored;
        set
        {
            if (Notifier.SetProperty(ref _isInteractionIgnored, value, out bool hasChanged))
            {
                return;
            }

            UpdateHitMode();
            OnPropertyChanged();
        }
    }

    protected override void UpdateHitMode()
    {
        // While interaction is ignored nothing is hittable; otherwise the base rules decide the
        // hit mode.
        if (IsInteractionIgnored)
        {
            HitMode = HittablePart.None;
        }
        else
        {
            base.UpdateHitMode();
        }
    }

    /// <summary>
    /// When constrained, the drawing is limited to the owner's layout bounds; otherwise the largest
    /// extent is used.
    /// </summary>
    public override Extent ConstraintBounds => IsConstrainedToLayoutBounds ? Owner.Transforms.LayoutBounds : Extent.Max;

    public sealed override bool CanHaveChildAnnotations { get; }

    public new FilledStyle Style => (FilledStyle)base.Style;

    public CanvasDrawing Clone(Annotation newOwner, bool assignNewId, bool doNotIncludeChildren, bool doNotIncludeMedia, bool deepCopy)
    {
        AnnotationDrawing clone = new AnnotationDrawing(CanHaveChildAnnotations, newOwner);
        // The clone is built empty for the new owner and filled by CopyTo with false, so the
        // platform instance reference is not copied; a new Id is assigned afterwards only when
        // requested.
        CopyTo(clone, doNotIncludeChildren, doNotIncludeMedia, false, deepCopy);
        if (assignNewId)
        {
            clone.SetNewId();
        }

        return clone;
    }

    public override CanvasDrawing Clone(bool assignNewId, bool doNotIncludeChildren, bool doNotIncludeMedia, bool deepCopy)
    {
        return Clone(Owner, assignNewId, doNotIncludeChildren, doNotIncludeMedia, deepCopy);
    }

    public override bool CanHaveAnnotation(Annotation annotation)
    {
        // Both this drawing's fixed flag and the owner's own rules must allow the annotation.
        return CanHaveChildAnnotations && Owner.CanHaveAnnotation(annotation);
    }

    public override CanvasDrawing CloneEmpty()
    {
        return new AnnotationDrawing(CanHaveChildAnnotations, Owner);
    }

    public override string ToString()
    {
        return this.ToDiagnostic($"O={Owner}; P={Parent}; C={ChildCount}");
    }
}
