namespace OblaRo.Graphics.Media;


/// <summary>
/// Immutable rendering/layout snapshot of one logical binding.
/// This is the rendering thread's revisioned source of truth.
/// </summary>
public sealed record BindingResolution
{
    /// <summary>
    /// These forward to Request, so two resolutions of one request report the same identity.
    /// </summary>
    public Id<Visual> VisualId => Request.VisualId;
    public BindingKey BindingKey => Request.BindingKey;
    public MediaDescriptor Descriptor => Request.Descriptor;
    public ResourceKind Kind => Request.Kind;
    public BindingContinuityMode ContinuityMode => Request.ContinuityMode;

    /// <summary>
    /// Desired source/resource request. Present even while Unresolved or Faulted,
    /// so user code can trigger the scanner-owned acquire without peeking at ASP state.
    /// </summary>
    public required BindingRequest Request { get; init; }
    public required BindingState State { get; init; }

    /// <summary>
    /// This is the rendering transport equivalent of a versioned layout exception:
    /// the layout system must observe that something changed between revisions.
    /// </summary>
    public required IContentSource Content { get; init; }

    /// <summary>
    /// ResolveBinding sets this for faulted results and for ready content whose initialization
    /// completed. A raster fallback for a faulted image is both interim and final.
    /// </summary>
    public bool IsFinal { get; init; }
    /// <summary>
    /// RenderRevision maps content revision n to -n-1 when this is set, so 0 gives -1 and 2 gives
    /// -3. Interim values therefore stay negative, apart from the 0 of Unresolved and Faulted.
    /// </summary>
    public bool IsInterim { get; init; }

    public MediaFault? Fault { get; init; }

    /// <summary>
    /// Signed revision of the newest ready content for layout.
    /// </summary>
    public long LayoutRevision => State switch
    {
        BindingState.Unresolved => 0,
        BindingState.Resolved when Content is not null => Content.LayoutRevision,
        BindingState.Faulted => 0,
        _ => throw new NotImplementedException($"Invalid binding/content state: {State} / '{Content}'"),
    };


    /// <summary>
    /// Signed revision of content selected for rendering.
    /// Normally positive; negative while a higher-fidelity transition is pending.
    /// </summary>
    public long RenderRevision => State switch
    {
        BindingState.Unresolved => 0,

        BindingState.Resolved when Content is not null =>
            IsInterim
                ? -Content.RenderRevision - 1   // adapt to zero:       -1, -2, -3, ...
                : Content.RenderRevision,       // leave already sane:   1,  2,  3, ...

        BindingState.Faulted => 0,
        _ => throw new NotImplementedException($"Invalid binding/content state: {State} / '{Content}'"),
    };
}
