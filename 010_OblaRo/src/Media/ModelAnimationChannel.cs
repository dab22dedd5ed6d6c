using System.Numerics;

using OblaRo.Graphics;

namespace OblaRo.Media;

/// <summary>
/// A single decoded animation channel binding keyframe times and values to a node path.
/// </summary>
public sealed record ModelAnimationChannel(
    int                                 NodeIndex,
    ModelAnimationPath                  Path,
    ModelInterpolation                  Interpolation,
    float[]                             Times,
    Vector4[]                           Values);
