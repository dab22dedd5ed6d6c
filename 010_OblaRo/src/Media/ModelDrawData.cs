using System.Numerics;

using Silk.NET.OpenGL;

using OblaRo.Graphics;

namespace OblaRo.Media
{
    /// <summary>
    /// A draw unit of a model.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <term>PrimitiveIndex</term> selects the primitive to draw;
    /// <term>World</term> is its world transform.
    /// </para>
    /// <para>
    /// <term>NodeIndex</term> and <term>SkinIndex</term> are -1 when not set.
    /// </para>
    /// </remarks>
    public sealed record ModelDrawData(
        int                             PrimitiveIndex,
        Matrix4x4                       World,
        int                             NodeIndex = -1,
        int                             SkinIndex = -1);
}
