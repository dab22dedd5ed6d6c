using System.Numerics;

using OblaRo.Graphics;

namespace OblaRo.Media;

/// <summary>
/// One node of the decoded model hierarchy.
/// </summary>
/// <remarks>
/// Transforms are held decomposed into Translation/Rotation/Scale alongside a
/// <see cref="LocalMatrix"/>.
/// </remarks>
public sealed record ModelNodeData(
    int                                 ParentIndex,
    Vector3                             Translation,
    Quaternion                          Rotation,
    Vector3                             Scale,
    Matrix4x4                           LocalMatrix,
    string?                             Name = null,
    string?                             MeshName = null,
    bool                                HasMesh = false);
