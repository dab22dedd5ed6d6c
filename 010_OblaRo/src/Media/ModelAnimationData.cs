using System.Numerics;

namespace OblaRo.Media;

/// <summary>Converted animation data: a clip's channels plus the model's bounds, ready for playback.</summary>
public sealed record ModelAnimationData(string Name, float Duration, ModelAnimationChannel[] Channels, ModelBounds? Bounds = null);

/// <summary>
/// A skin's joints, as node indexes, and the inverse-bind matrix of each joint.
/// </summary>
public sealed record ModelSkinData(int[] JointNodeIndexes, Matrix4x4[] InverseBindMatrices);

/// <summary>
/// A model's pose: which converted clip runs and where in it.
/// </summary>
public readonly record struct ModelPose(int AnimationIndex, TimeSpan Time);
