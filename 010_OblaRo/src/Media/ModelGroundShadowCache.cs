using System.Numerics;

namespace OblaRo.Media;

/// <summary>Whether the cached ground-shadow map still holds the current pose and hidden draws, isolated so it can be tested outside a GL context.</summary>
internal sealed class ModelGroundShadowCache
{
    /// <summary>
    /// Null is a valid pose to cache. It is compared by value equality.
    /// </summary>
    private ModelPose? _pose;
    /// <summary>
    /// The hidden-draws array is compared by reference. Changing it in place will not trigger a
    /// re-render; only passing another array does.
    /// </summary>
    private bool[]? _hiddenDraws;
    private bool _valid;

    /// <summary>
    /// A re-render is needed after Invalidate, on any pose change, or when a different hidden-draws
    /// array is passed.
    /// </summary>
    public bool NeedsRender(ModelPose? pose, bool[]? hiddenDraws = null) =>
        !_valid || !Equals(pose, _pose) || !ReferenceEquals(hiddenDraws, _hiddenDraws);

    /// <summary>Whether a map has been rendered since the cache was last invalidated.</summary>
    public bool HasRendered => _valid;

    /// <summary>
    /// Call this only after the map has actually been drawn for exactly these inputs.
    /// </summary>
    public void MarkRendered(ModelPose? pose, bool[]? hiddenDraws = null)
    {
        _pose = pose;
        _hiddenDraws = hiddenDraws;
        _valid = true;
    }

    /// <summary>
    /// The remembered pose and array are kept, but the next NeedsRender still returns true.
    /// </summary>
    public void Invalidate() => _valid = false;
}
