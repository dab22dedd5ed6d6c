using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;


/// <summary>
/// Desired media content for a logical visual. The request carries source identity,
/// resource kind, and continuity intent; it does not carry a concrete behavior object.
/// </summary>
public sealed record BindingRequest
{
    /// <summary>
    /// Neither constructor sets VisualKey, so it keeps its default unless an object initializer
    /// gives it. ResolveBinding reads it for dynamic descriptors.
    /// </summary>
    public BindingRequest(Id<Visual> visualId, BindingKey key)
    {
        VisualId = visualId;
        BindingKey = key;
    }

    public BindingRequest(Id<Visual> visualId, MediaDescriptor descriptor, ResourceKind kind, BindingContinuityMode continuityMode)
        : this(visualId, new BindingKey(descriptor, kind, continuityMode))
    {
    }

    /// <summary>
    /// The stable identity of the visual this binding serves.
    /// </summary>
    public Id<Visual> VisualId { get; init; }

    /// <summary>
    /// The stable identity of the resource binding.
    /// </summary>
    public BindingKey BindingKey { get; init; }

    /// <summary>
    /// The stable identity of the semantic visual bound by this request. This is
    /// explicit scene/layout identity, not the visual's per-frame modification
    /// counter and not the computed bindings' hash key.
    /// </summary>
    public SemanticKey VisualKey { get; init; }

    /// <summary>
    /// Bounds is the only layout kind and is never a render binding, so the two sets do not
    /// overlap.
    /// </summary>
    public bool IsLayoutBinding => Kind is ResourceKind.Bounds;
    public bool IsRenderBinding => Kind is ResourceKind.Fill
                                        or ResourceKind.Geometry
                                        or ResourceKind.Clip;

    /// <summary>
    /// These forward to BindingKey. Replacing BindingKey with a with-expression changes all of
    /// them.
    /// </summary>
    public MediaDescriptor Descriptor => BindingKey.Descriptor;
    public ResourceKind Kind => BindingKey.Kind;
    public BindingContinuityMode ContinuityMode => BindingKey.ContinuityMode;
    public SizeI? KnownOutputResolution => BindingKey.KnownOutputResolution;
}
