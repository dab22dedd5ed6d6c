using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Cubemap geometry under D3D's top-left convention, and the equirectangular mapping separated
/// from it. A cubemap texel's solid angle is what a Monte-Carlo average weights each sample by,
/// so it is not optional.
/// </summary>
public static class EnvironmentCubemap
{
    /// <summary>+X -X +Y -Y +Z -Z, the order DirectX cubemap slices use.</summary>
    public static Vector3 FaceDirection(int face, float a, float b) => face switch
    {
        0 => new Vector3(1, -b, -a),
        1 => new Vector3(-1, -b, a),
        2 => new Vector3(a, 1, b),
        3 => new Vector3(a, -1, -b),
        4 => new Vector3(a, -b, 1),
        _ => new Vector3(-a, -b, -1),
    };

    public static Vector3 TexelDirection(int face, int x, int y, int size)
    {
        // Texel centre mapped to [-1, 1]; for size 4, x = 0 gives -0.75.
        var a = 2f * (x + 0.5f) / size - 1f;
        var b = 2f * (y + 0.5f) / size - 1f;
        return Vector3.Normalize(FaceDirection(face, a, b));
    }

    /// <summary>Texel solid angles over all six faces sum to 4 pi.</summary>
    public static float TexelSolidAngle(int x, int y, int size)
    {
        var a = 2f * (x + 0.5f) / size - 1f;
        var b = 2f * (y + 0.5f) / size - 1f;
        // Solid angle of a texel is about texel area / (1 + a^2 + b^2)^1.5, where the texel's area
        // on the unit-face plane is (2/size)^2 = 4 / size^2.
        var c = 1f + a * a + b * b;
        return 4f / (c * MathF.Sqrt(c) * size * size);
    }

    /// <summary>U follows the azimuth around +Y and V the polar angle down from +Y.</summary>
    public static (float U, float V) ToEquirectangular(Vector3 direction)
    {
        var d = Vector3.Normalize(direction);
        // Atan2(X, Z) is zero along +Z, so +Z lands at u = 0.5 and the seam at +-pi falls on -Z.
        var u = 0.5f + MathF.Atan2(d.X, d.Z) / (2f * MathF.PI);
        // The clamp keeps Acos in range when normalisation leaves |Y| a hair above 1.
        var v = MathF.Acos(Math.Clamp(d.Y, -1f, 1f)) / MathF.PI;
        return (u, v);
    }

    public static Vector3 FromEquirectangular(float u, float v)
    {
        var polar = v * MathF.PI;
        // Inverse of ToEquirectangular: u = 0.5 maps back to azimuth 0, the +Z direction.
        var azimuth = (u - 0.5f) * 2f * MathF.PI;
        var ring = MathF.Sin(polar);
        return new Vector3(ring * MathF.Sin(azimuth), MathF.Cos(polar), ring * MathF.Cos(azimuth));
    }

    /// <summary>Rec.709 luma of a linear colour.</summary>
    public static float Luminance(Vector3 linear) => 0.2126f * linear.X + 0.7152f * linear.Y + 0.0722f * linear.Z;
}
