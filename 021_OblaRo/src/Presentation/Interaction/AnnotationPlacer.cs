using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Presentation.Commands;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Places one annotation on a media visual: the shape a gesture draws in surface space is shown as
/// the factory's indicator, or as the visual itself once materialized, and is added to the media
/// when the gesture commits. The placed visual keeps showing until the composition shows it.
/// </summary>
internal sealed class AnnotationPlacer(IComposer composer)
{
    private IPlacementFactory? _factory;
    private Id<Visual> _parent;
    private Matrix _surfaceToLocal;
    private float _lengthScale = 1f;
    private bool _materialized;
    private Geometry? _shape;
    private Id<Visual> _visualId;
    private AdditionalVisual? _pending;

    /// <summary>True from <see cref="Begin"/> until the placement commits or is cancelled.</summary>
    public bool IsActive => _factory is not null;

    /// <summary>The media the active placement goes on.</summary>
    public Id<Visual>? ActiveParent => IsActive ? _parent : null;

    /// <summary>
    /// The outline of the shape drawn so far; a materialized placement shows it only when its
    /// factory asks for it.
    /// </summary>
    public IndicatorAppearance? Indicator =>
        _factory is { } factory && _shape is { } shape && (!_materialized || factory.IndicateWhileMaterialized)
            ? factory.BuildIndicator(shape)
            : null;

    /// <summary>
    /// The materialized visual being drawn, or the one just committed while the composition does
    /// not show it yet.
    /// </summary>
    public AdditionalVisual? PreviewVisual =>
        _factory is not null && _materialized && _shape is { } shape ? new AdditionalVisual(Build(shape), _parent) : _pending;

    /// <summary>
    /// Starts a placement on <paramref name="parentId"/>; a parent that is not laid out starts none.
    /// </summary>
    public void Begin(Id<Visual> parentId, CompositionState state, IPlacementFactory factory, bool materialized = false)
    {
        Cancel();
        var layout = state.Frame.GetLayout(parentId, out var found);
        if (!found || state.Composition.Root.FindVisual(parentId) is null) return;
        _surfaceToLocal = layout.SurfaceTransform.Invert();
        // The uniform scale of the surface-to-local transform turns surface lengths into local ones.
        var m = _surfaceToLocal;
        var scale = MathF.Sqrt(MathF.Abs(m.M11 * m.M22 - m.M12 * m.M21));
        _lengthScale = scale > 0f ? scale : 1f;
        _parent = parentId;
        _factory = factory;
        _materialized = materialized;
        _visualId = Id<Visual>.NextId();
        _pending = null;
    }

    /// <summary>Replaces the drawn shape, in surface space.</summary>
    public void SetShape(Geometry surfaceShape)
    {
        if (IsActive) _shape = surfaceShape;
    }

    public void Cancel()
    {
        _factory = null;
        _shape = null;
    }

    /// <summary>
    /// Adds the placed visual to its media and ends the placement. A shape with no extent places
    /// nothing.
    /// </summary>
    public PlacementCommit? Commit(CompositionState state)
    {
        var shape = _shape;
        var parent = _parent;
        var visual = IsActive && shape is not null && HasExtent(shape) ? Build(shape) : null;
        Cancel();
        if (visual is null) return null;

        var working = ModelViewportFreeze.Apply(composer, state.Composition, state.Frame, parent);
        if (!composer.TryApply(working, new AddVisualCommand(visual, parent), out var attached)) return null;
        _pending = new AdditionalVisual(visual, parent);
        return new PlacementCommit(state.Composition, attached, visual);
    }

    /// <summary>Drops the committed preview once the composition shows the visual, or its media is gone.</summary>
    public void Settle(CompositionState state)
    {
        if (_pending is { } pending && (state.Composition.Root.FindVisual(pending.Visual.Id) is not null
                                        || pending.ParentId is not { } parent || state.Composition.Root.FindVisual(parent) is null))
            _pending = null;
    }

    private Visual Build(Geometry shape)
    {
        var visual = _factory!.BuildVisual(_visualId, shape, _surfaceToLocal, _lengthScale);
        // The preview draws above the annotations of its band; the commit takes the next slot there.
        return visual with { ZIndex = ZIndexBands.Top(ZIndexBands.MediaBandOf(visual)) };
    }

    /// <summary>
    /// Areas need width and height, strokes need length: a click that never dragged has neither.
    /// </summary>
    private static bool HasExtent(Geometry shape)
    {
        var bounds = shape.Bounds;
        return shape switch
        {
            Geometry.Linear or Geometry.Polyline => shape.Points.Length >= 2 && (bounds.Width > 0f || bounds.Height > 0f),
            Geometry.Polygon polygon => polygon.Vertices.Length >= 3 && bounds.Width > 0f && bounds.Height > 0f,
            Geometry.Empty => false,
            _ => bounds.Width > 0f && bounds.Height > 0f,
        };
    }
}
