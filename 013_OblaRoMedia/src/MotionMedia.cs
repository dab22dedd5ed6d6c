namespace OblaRo.Media;

/// <summary>
/// Metadata for one authored animation clip embedded in a 3D model.
/// </summary>
public sealed record ModelAnimationInfo(
    int Index,
    string Name,
    TimeSpan Duration);

/// <summary>
/// Metadata for one authored model node that can be targeted by placements.
/// </summary>
public sealed record ModelNodeInfo(
    int Index,
    int ParentIndex,
    string Name,
    string MeshName,
    bool HasMesh);

/// <summary>
/// Native model metadata derived from the authored scene.
/// </summary>
public sealed record ModelInfo(
    IReadOnlyList<ModelAnimationInfo> Animations,
    IReadOnlyList<ModelNodeInfo>? Nodes = null)
{
    /// <summary>
    /// A null Nodes argument becomes an empty list, so callers never see null.
    /// </summary>
    public IReadOnlyList<ModelNodeInfo> Nodes { get; init; } = Nodes ?? Array.Empty<ModelNodeInfo>();

    public static ModelInfo Empty { get; } =
        new ModelInfo(Array.Empty<ModelAnimationInfo>());

    /// <summary>
    /// Animation selected by default. The longest authored clip wins, with
    /// earlier source order breaking ties.
    /// </summary>
    public ModelAnimationInfo? DefaultAnimation
    {
        get
        {
            ModelAnimationInfo? best = null;
            foreach (ModelAnimationInfo animation in Animations)
            {
                // Clips with zero or negative duration are skipped, so a model whose clips are all
                // zero-length has no default.
                if (animation.Duration <= TimeSpan.Zero)
                    continue;

                // Strict greater-than keeps the earlier clip on a tie: durations 2s, 5s, 5s pick
                // the clip at position 1.
                if (best == null || animation.Duration > best.Duration)
                    best = animation;
            }

            // Null when Animations is empty, as for ModelInfo.Empty.
            return best;
        }
    }
}

/// <summary>
/// Source asset has no currently accessible media location.
/// </summary>
public class InaccessibleMediaException : MediaException
{
    public InaccessibleMediaException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
