using System;
using System.Numerics;

using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>Screen-space ambient occlusion parameters and sample generation for the model renderer.</summary>
internal static class ModelAmbientOcclusion
{
    /// <summary>Default number of hemisphere kernel samples.</summary>
    public const int KernelSize = 24;
    /// <summary>Edge length of the rotation noise tile.</summary>
    public const int NoiseSize = 4;
    /// <summary>Sampling radius as a fraction of the subject's bounding radius.</summary>
    public const float RadiusFraction = 0.2f;
    /// <summary>Maximum sampling radius in pixels.</summary>
    public const float MaxRadiusPixels = 256f;
    /// <summary>Occlusion falloff exponent.</summary>
    public const float Power = 2f;

    /// <summary>Occlusion target size (half resolution, rounded up, at least 1).</summary>
    public static SizeI TargetSize(SizeI fbo)
        => new(Math.Max(1, (fbo.Width + 1) / 2), Math.Max(1, (fbo.Height + 1) / 2));

    /// <summary>World-space sampling radius for a subject of the given bounding radius.</summary>
    public static float WorldRadius(float subjectRadius)
        => Math.Max(subjectRadius, 1e-6f) * RadiusFraction;

    /// <summary>Build a hemisphere sample kernel around +z.</summary>
    /// <remarks>
    /// The z component runs over [0.15, 1] and the sample length grows linearly over [0.25, 1] with the index.
    /// </remarks>
    public static Vector3[] BuildKernel(int count = KernelSize)
    {
        if(count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        var kernel = new Vector3[count];
        for(int i = 0; i < count; ++i)
        {
            // Low-discrepancy sequence via the radical inverse (Hammersley).
            float t = (i + 0.5f) / count;
            // Pairing the stratified t with the bit-reversed index spreads the azimuths; for
            // example, indices 0, 1, 2 and 3 give u values of 0, 0.5, 0.25 and 0.75.
            float u = RadicalInverse((uint)i);

            // t sets the elevation (cos θ ∈ [0.15, 1]); u sweeps azimuth.
            float phi = 2f * MathF.PI * u;
            // The minimum cosine of 0.15 keeps every sample slightly above the surface plane, so
            // none lies flat along the tangent.
            float cosTheta = 0.15f + 0.85f * t;
            float sinTheta = MathF.Sqrt(Math.Max(0f, 1f - cosTheta * cosTheta));
            var dir = new Vector3(sinTheta * MathF.Cos(phi), sinTheta * MathF.Sin(phi), cosTheta);

            // Later samples are longer, so samples cluster near the origin; with 24 samples, the
            // first has a length of about 0.27 and the last about 0.98.
            float scale = 0.25f + 0.75f * t;
            kernel[i] = dir * scale;
        }
        return kernel;
    }

    /// <summary>Build 16 unit-length rotation vectors in a permuted order.</summary>
    public static Vector2[] BuildNoise()
    {
        int[] permutation =
        {
            0, 8, 2, 10,
            12, 4, 14, 6,
            3, 11, 1, 9,
            15, 7, 13, 5,
        };
        var noise = new Vector2[16];
        for (int i = 0; i < noise.Length; ++i)
        {
            // The permutation scatters neighboring tile entries to distant angles in steps of 22.5
            // degrees.
            float angle = 2f * MathF.PI * permutation[i] / noise.Length;
            noise[i] = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
        }
        return noise;
    }

    /// <summary>Parse an SSAO mode token.</summary>
    /// <remarks>
    /// Unknown or missing tokens resolve to <see cref="ModelSsaoMode.On"/> when <paramref name="supported"/>
    /// is set, otherwise to <see cref="ModelSsaoMode.Off"/>.
    /// </remarks>
    public static ModelSsaoMode ParseMode(string? value, bool supported)
        => value?.Trim().ToLowerInvariant() switch
        {
            "off" or "false" or "0"     => ModelSsaoMode.Off,
            "on" or "true" or "1"       => ModelSsaoMode.On,
            "debug" or "view"           => ModelSsaoMode.View,
            _                           => supported ? ModelSsaoMode.On : ModelSsaoMode.Off,
        };

    /// <summary>Radical inverse in [0, 1) (van der Corput, base 2).</summary>
    static float RadicalInverse(uint bits)
    {
        // Reversing the 32 bits in place makes the index a binary fraction; for example, index 1
        // becomes 0x80000000, or 0.5.
        bits = (bits << 16) | (bits >> 16);
        bits = ((bits & 0x55555555u) << 1) | ((bits & 0xAAAAAAAAu) >> 1);
        bits = ((bits & 0x33333333u) << 2) | ((bits & 0xCCCCCCCCu) >> 2);
        bits = ((bits & 0x0F0F0F0Fu) << 4) | ((bits & 0xF0F0F0F0u) >> 4);
        bits = ((bits & 0x00FF00FFu) << 8) | ((bits & 0xFF00FF00u) >> 8);
        // This constant is 2^-32, mapping the reversed bits into [0, 1).
        return bits * 2.3283064e-10f;
    }
}
