using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// The image-based-lighting Fresnel-Schlick scale and bias table, integrated rather than
/// stored as an asset so the table cannot drift out of step with the shader that reads it.
/// The integral is Karis's split-sum Smith-GGX: environment x material = scale * F0 + bias.
/// </summary>
public static class BrdfLut
{
    public const int Size = 64;
    public const int Samples = 256;

    /// <summary>Half-float texels, rows by roughness and columns by grazing cosine, two halves
    /// each: scale, then bias.</summary>
    public static ushort[] Build()
    {
        // Two halves per texel, so texel (row, column) starts at offset (row * Size + column) * 2;
        // 64 x 64 gives 8192 entries.
        var texels = new ushort[Size * Size * 2];
        for (var row = 0; row < Size; row++)
        {
            // Texel centres: row 0 reads roughness 0.5/64 and row 63 reads 63.5/64, never exactly
            // 0 or 1.
            var roughness = (row + 0.5f) / Size;
            for (var column = 0; column < Size; column++)
            {
                var (scale, bias) = Integrate((column + 0.5f) / Size, roughness);
                var offset = (row * Size + column) * 2;
                texels[offset] = BitConverter.HalfToUInt16Bits((Half)scale);
                texels[offset + 1] = BitConverter.HalfToUInt16Bits((Half)bias);
            }
        }

        return texels;
    }

    /// <summary>IBL scale and bias for an <paramref name="ndotv"/> cosine and linear
    /// <paramref name="roughness"/>, averaged over <paramref name="samples"/> importance-sampled
    /// half vectors.</summary>
    public static (float Scale, float Bias) Integrate(float ndotv, float roughness, int samples = Samples)
    {
        // The lower clamp keeps the visibility term's division by ndotv finite at grazing angles.
        ndotv = Math.Clamp(ndotv, 0.001f, 1f);
        var alpha = MathF.Max(roughness * roughness, 0.001f);
        var a = alpha * alpha;
        // k = alpha / 2 is the image-based-lighting remapping of Smith's k, not the analytic-light
        // one.
        var k = alpha / 2f;
        var view = new Vector3(MathF.Sqrt(1f - ndotv * ndotv), 0f, ndotv);
        var scale = 0f;
        var bias = 0f;
        for (var i = 0; i < samples; i++)
        {
            var (u, v) = EnvironmentPrefilter.Hammersley(i, samples);
            var phi = 2f * MathF.PI * u;
            // GGX importance sampling of the half-vector's polar cosine from v; the alpha floor
            // keeps a from reaching 0, where every sample would collapse onto the normal.
            var cos = MathF.Sqrt((1f - v) / (1f + (a - 1f) * v));
            var sin = MathF.Sqrt(MathF.Max(0f, 1f - cos * cos));
            var half = new Vector3(sin * MathF.Cos(phi), sin * MathF.Sin(phi), cos);
            var vdh = Vector3.Dot(view, half);
            var light = 2f * vdh * half - view;
            var ndotl = light.Z;
            var ndoth = half.Z;
            // Samples whose reflected light lies below the horizon still count in the divisor, so
            // they pull the averages towards zero rather than being skipped.
            if (ndotl <= 0f || ndoth <= 0f || vdh <= 0f)
            {
                continue;
            }

            // The GGX pdf cancels against the distribution term, leaving G * vdh / (ndoth *
            // ndotv).
            var visibility = SmithG1(ndotv, k) * SmithG1(ndotl, k) * vdh / (ndoth * ndotv);
            var fresnel = MathF.Pow(1f - vdh, 5f);
            scale += (1f - fresnel) * visibility;
            bias += fresnel * visibility;
        }

        return (scale / samples, bias / samples);
    }

    private static float SmithG1(float ndotx, float k) => ndotx / (ndotx * (1f - k) + k);
}
