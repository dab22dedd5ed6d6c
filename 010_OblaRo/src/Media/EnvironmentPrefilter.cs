/*
 * Turns an equirectangular HDR radiance image into cubemap lighting: a cosine-weighted irradiance
 * cube and a six-level specular chain of half-float RGBA faces. Build drives the whole path. It
 * builds a mip pyramid of the source and convolves irradiance from a mid-sized level of it. It
 * derives an exposure from that irradiance's median luminance. Then, for each specular level, it
 * either resamples the source directly (level 0) or importance-samples a GGX lobe over a pyramid
 * of a highlight-compressed copy. Exposure is applied once per face set: through Pack for
 * irradiance and level 0, and inside CompressHighlights for the filtered levels.
 */
using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Image-based lighting as an authored asset: the source map's irradiance and GGX specular pre-
/// filtered CPU-side, so the renderer binds data rather than running a convolution every frame
/// and the same pixels come out of every back end. The specular chain is H importance-sampled
/// with Hammersley, the source read at the mip whose texel solid angle matches the sample's.
/// </summary>
public sealed class PrefilteredEnvironment
{
    /// <summary>
    /// The level count fixes the roughness steps Build assigns: level / 5 gives 0, 0.2, 0.4, 0.6,
    /// 0.8 and 1. Build requires Size of at least IrradianceSize (32), so the last level (Size
    /// &gt;&gt; 5) is at least one texel wide.
    /// </summary>
    public const int SpecularLevels = 6;
    /// <summary>
    /// Irradiance faces have this width whatever Size is. Build convolves them from the smallest
    /// source level that is at least twice this wide.
    /// </summary>
    public const int IrradianceSize = 32;

    public int Size { get; }

    /// <summary>The multiplier applied to the source radiance, chosen so the irradiance's
    /// median luminance lands on <see cref="EnvironmentPrefilter.IrradianceTarget"/> unless
    /// the caller supplied its own.</summary>
    public float Exposure { get; }

    /// <summary>[level][face][Size squared * 4] half floats; level 0 holds the source lighting
    /// unfiltered.</summary>
    public ushort[][][] Specular { get; }
    public ushort[][] Irradiance { get; }

    /// <summary>
    /// The arrays are stored as given, so the faces and the exposure they were packed with travel
    /// together.
    /// </summary>
    internal PrefilteredEnvironment(int size, float exposure, ushort[][][] specular, ushort[][] irradiance)
    {
        Size = size;
        Exposure = exposure;
        Specular = specular;
        Irradiance = irradiance;
    }

    /// <summary>
    /// Each level halves the face: with Size 256, level 5 is 8 texels wide.
    /// </summary>
    public int LevelSize(int level) => Size >> level;

    /// <summary>
    /// Texels are four halves each (RGB plus the opaque alpha Pack writes), row-major within a
    /// face. Decode reads only the first three, so alpha is dropped.
    /// </summary>
    public Vector3 SpecularTexel(int level, int face, int x, int y) => Decode(Specular[level][face], ((y * LevelSize(level)) + x) * 4);

    public Vector3 IrradianceTexel(int face, int x, int y) => Decode(Irradiance[face], ((y * IrradianceSize) + x) * 4);

    private static Vector3 Decode(ushort[] halves, int offset) => new((float)BitConverter.UInt16BitsToHalf(halves[offset]), (float)BitConverter.UInt16BitsToHalf(halves[offset + 1]), (float)BitConverter.UInt16BitsToHalf(halves[offset + 2]));
}

public static class EnvironmentPrefilter
{
    /// <summary>The median irradiance luminance every map is scaled to.</summary>
    public const float IrradianceTarget = 0.5f;

    /// <summary>Each specular level's highlight cap, in multiples of the target; level 0 is
    /// left uncapped.</summary>
    private static readonly float[] s_specularCapsOverWhite = [float.PositiveInfinity, 64f, 3f, 2f, 2f, 2f];

    /// <summary>
    /// Importance samples per specular level, indexed like the caps. Level 0 is resampled rather
    /// than filtered, so its zero is never read.
    /// </summary>
    private static readonly int[] s_sampleCounts = [0, 64, 128, 256, 256, 256];

    /// <summary>
    /// With the target at 0.5 this gives no cap for level 0, then 32 for level 1, 1.5 for level 2
    /// and 1 for levels 3 to 5.
    /// </summary>
    public static float SpecularCap(int level) => s_specularCapsOverWhite[level] * IrradianceTarget;

    /// <summary>Scales the image and compresses every pixel whose brightest channel is above
    /// half of <paramref name="cap"/>, keeping its hue, before it is blurred.</summary>
    public static RadianceHdrImage CompressHighlights(RadianceHdrImage image, float scale, float cap)
    {
        // The source image is left untouched; a new RGB float array, three floats per pixel, is
        // filled and wrapped.
        var pixels = new float[image.Pixels.Length];
        for (var i = 0; i < pixels.Length; i += 3)
        {
            var r = image.Pixels[i] * scale;
            var g = image.Pixels[i + 1] * scale;
            var b = image.Pixels[i + 2] * scale;
            var peak = MathF.Max(r, MathF.Max(g, b));
            // Dividing the kneed peak by the raw peak gives one factor for all three channels, so
            // their ratios and hue survive. Black or negative peaks keep ratio 1, which also
            // avoids dividing by zero.
            var ratio = peak > 0f ? Knee(peak, cap) / peak : 1f;
            pixels[i] = r * ratio;
            pixels[i + 1] = g * ratio;
            pixels[i + 2] = b * ratio;
        }

        return RadianceHdrImage.FromPixels(image.Width, image.Height, pixels);
    }

    /// <summary>A Reinhard knee: linear up to half the cap, then rising towards the cap
    /// asymptotically.</summary>
    public static float Knee(float value, float cap)
    {
        // The knee point is cap * IrradianceTarget, which is half the cap only because the target
        // is 0.5. Changing IrradianceTarget moves this knee and the limit 2 * knee as well.
        var knee = cap * IrradianceTarget;
        if (value <= knee)
        {
            return value;
        }

        var over = value - knee;
        // Worked example with cap 1.5: knee is 0.75, and a value of 3 gives over = 2.25 and a
        // result of 0.75 + 2.25 * 0.75 / 3 = 1.3125. As over grows, the result approaches 2 *
        // knee.
        return knee + (over * knee) / (knee + over);
    }

    /// <summary>The whole authored lighting in one step, so the map and the exposure it was
    /// built with cannot disagree.</summary>
    public static PrefilteredEnvironment Build(RadianceHdrImage image, int size = 256, float? exposure = null)
    {
        // The minimum keeps the last specular level at least one texel wide, and the power-of-two
        // rule makes every size >> level an exact halving.
        ArgumentOutOfRangeException.ThrowIfLessThan(size, PrefilteredEnvironment.IrradianceSize);
        if ((size & (size - 1)) != 0)
        {
            throw new ArgumentException("The face size must be a power of two", nameof(size));
        }

        // This unscaled pyramid feeds the irradiance convolution and specular level 0; their
        // exposure is applied later, at packing.
        var chain = BuildChain(image);
        // Convolution cost grows with source texels, so a level about 64 wide is used instead of
        // the full image. If the image itself is narrower, ChainLevelForWidth falls back to it.
        var irradiance = ConvolveIrradiance(ChainLevelForWidth(chain, 2 * PrefilteredEnvironment.IrradianceSize), PrefilteredEnvironment.IrradianceSize);
        // A caller-supplied exposure skips the median measurement entirely.
        var normalisation = exposure ?? Exposure(irradiance, PrefilteredEnvironment.IrradianceSize);
        var specular = new ushort[PrefilteredEnvironment.SpecularLevels][][];
        for (var level = 0; level < PrefilteredEnvironment.SpecularLevels; level++)
        {
            var levelSize = size >> level;
            var roughness = level / (float)(PrefilteredEnvironment.SpecularLevels - 1);
            var cap = SpecularCap(level);
            // Capped levels get their own pyramid built from a copy that is already exposed and
            // highlight-compressed, so caps are measured in exposed units. That is why their scale
            // below is 1, while uncapped level 0 reuses the plain pyramid and is scaled at
            // packing.
            var levelChain = float.IsFinite(cap) ? BuildChain(CompressHighlights(image, normalisation, cap)) : chain;
            var levelScale = float.IsFinite(cap) ? 1f : normalisation;
            // Level 0 is a direct resample from a level about four times the face width, since the
            // equirectangular width spans the four faces around the horizon. Rougher levels are
            // GGX-filtered with their own sample count.
            specular[level] = level == 0
                ? SampleLevel0(ChainLevelForWidth(levelChain, 4 * levelSize), levelSize, levelScale)
                : PrefilterLevel(levelChain, levelSize, roughness, s_sampleCounts[level], levelScale);
        }

        var irradianceFaces = new ushort[6][];
        for (var face = 0; face < 6; face++)
        {
            // Irradiance was convolved from unscaled radiance, so the exposure is applied here as
            // it is converted to halves.
            irradianceFaces[face] = Pack(irradiance[face], normalisation);
        }

        return new PrefilteredEnvironment(size, normalisation, specular, irradianceFaces);
    }

    /// <summary>The multiplier that puts the map's solid-angle-weighted median texel luminance
    /// at <see cref="IrradianceTarget"/>, read off its diffuse convolution; 1 when the median
    /// is not usable.</summary>
    public static float Exposure(Vector3[][] irradiance, int size)
    {
        // Each entry pairs a texel's luminance with its solid angle, so cube corners, which cover
        // less of the sphere, count for less than face centres.
        var texels = new List<(float Luminance, float Weight)>(6 * size * size);
        var total = 0f;
        for (var face = 0; face < 6; face++)
        {
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var weight = EnvironmentCubemap.TexelSolidAngle(x, y, size);
                    texels.Add((EnvironmentCubemap.Luminance(irradiance[face][(y * size) + x]), weight));
                    total += weight;
                }
            }
        }

        texels.Sort(static (p, q) => p.Luminance.CompareTo(q.Luminance));
        var running = 0f;
        // Starting from the brightest texel gives a defined result even if rounding keeps the
        // running sum just short of half the total.
        var median = texels[^1].Luminance;
        foreach (var (luminance, weight) in texels)
        {
            running += weight;
            // The first luminance at which the accumulated solid angle reaches half the sphere is
            // the weighted median.
            if (running >= total / 2f)
            {
                median = luminance;
                break;
            }
        }

        // Example: a median of 0.25 gives exposure 2. A median at or below 1e-6, or one that is
        // NaN or infinite, yields 1 instead, so a black map is not scaled up.
        return median > 1e-6f && float.IsFinite(median) ? IrradianceTarget / median : 1f;
    }

    /// <summary>Cosine-lobe irradiance by direct integration: the cost is texels x output
    /// texels.</summary>
    public static Vector3[][] ConvolveIrradiance(RadianceHdrImage image, int size)
    {
        // Every source texel becomes one sample. The samples are precomputed once and shared
        // read-only by the six face tasks.
        var sampleCount = image.Width * image.Height;
        var directions = new Vector3[sampleCount];
        var weighted = new Vector3[sampleCount];
        var weights = new float[sampleCount];
        for (var row = 0; row < image.Height; row++)
        {
            var polar = (row + 0.5f) / image.Height * MathF.PI;
            // An equirectangular texel spans 2 pi / width in azimuth and pi / height in polar
            // angle, scaled by sin(polar), so rows near the poles add little weight.
            var solidAngle = (2f * MathF.PI / image.Width) * (MathF.PI / image.Height) * MathF.Sin(polar);
            for (var column = 0; column < image.Width; column++)
            {
                var s = row * image.Width + column;
                directions[s] = EnvironmentCubemap.FromEquirectangular((column + 0.5f) / image.Width, (row + 0.5f) / image.Height);
                weighted[s] = image.Texel(column, row) * solidAngle;
                weights[s] = solidAngle;
            }
        }

        var faces = new Vector3[6][];
        // Each task writes only its own slot of faces, so the parallel loop needs no locking.
        Parallel.For(0, 6, face =>
        {
            var result = new Vector3[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var normal = EnvironmentCubemap.TexelDirection(face, x, y, size);
                    var radiance = Vector3.Zero;
                    var total = 0f;
                    // Only samples in the hemisphere around the normal contribute, each weighted
                    // by cosine times solid angle.
                    for (var s = 0; s < sampleCount; s++)
                    {
                        var cosine = Vector3.Dot(directions[s], normal);
                        if (cosine > 0f)
                        {
                            radiance += weighted[s] * cosine;
                            total += weights[s] * cosine;
                        }
                    }

                    // Dividing by the summed cosine-weighted solid angle makes this a weighted
                    // mean radiance: a constant source of 1 yields 1. A texel whose hemisphere
                    // holds no samples becomes zero.
                    result[(y * size) + x] = total > 0f ? radiance / total : Vector3.Zero;
                }
            }

            faces[face] = result;
        });
        return faces;
    }

    public static ushort[][] PrefilterLevel(IReadOnlyList<RadianceHdrImage> chain, int size, float roughness, int samples, float scale)
    {
        // Roughness is squared into the GGX alpha; the 0.001 floor keeps the lobe from collapsing
        // at roughness 0.
        var alpha = MathF.Max(roughness * roughness, 0.001f);
        var alpha2 = alpha * alpha;
        var level0 = chain[0];
        // This is the solid angle of a level-0 texel at the equator; the lod step below multiplies
        // in sin(polar) for each direction.
        var texelSolidAngle = (2f * MathF.PI / level0.Width) * (MathF.PI / level0.Height);
        var maxLevel = chain.Count - 1;
        var halfVectors = new Vector3[samples];
        // These GGX importance samples are in tangent space and are generated once. Every output
        // texel reuses them, so all texels share one sample pattern.
        for (var i = 0; i < samples; i++)
        {
            var (u, v) = Hammersley(i, samples);
            var phi = 2f * MathF.PI * u;
            var cos = MathF.Sqrt((1f - v) / (1f + (alpha2 - 1f) * v));
            var sin = MathF.Sqrt(MathF.Max(0f, 1f - cos * cos));
            halfVectors[i] = new Vector3(sin * MathF.Cos(phi), sin * MathF.Sin(phi), cos);
        }

        var faces = new ushort[6][];
        Parallel.For(0, 6, face =>
        {
            var result = new Vector3[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var normal = EnvironmentCubemap.TexelDirection(face, x, y, size);
                    // Near the poles the cross product with +Y would vanish, so +X serves as the
                    // reference axis there.
                    var up = MathF.Abs(normal.Y) < 0.999f ? Vector3.UnitY : Vector3.UnitX;
                    var tangent = Vector3.Normalize(Vector3.Cross(up, normal));
                    var bitangent = Vector3.Cross(normal, tangent);
                    var radiance = Vector3.Zero;
                    var total = 0f;
                    for (var i = 0; i < samples; i++)
                    {
                        var half = halfVectors[i];
                        var sample = (tangent * half.X) + (bitangent * half.Y) + (normal * half.Z);
                        var ndoth = half.Z;
                        // Normal, view and reflection are taken as equal, so the light direction
                        // is the normal reflected about the sampled half vector.
                        var reflected = (2f * ndoth * sample) - normal;
                        var ndotl = Vector3.Dot(normal, reflected);
                        if (ndotl <= 0f)
                        {
                            continue;
                        }

                        var denominator = ndoth * ndoth * (alpha2 - 1f) + 1f;
                        // With view equal to normal, the sampling pdf D * NdotH / (4 * VdotH)
                        // reduces to D / 4. The 1e-6 floor keeps the sample's solid angle finite.
                        var distribution = MathF.Max(alpha2 / (MathF.PI * denominator * denominator) / 4f, 1e-6f);
                        var sampleSolidAngle = 1f / (samples * distribution);
                        // Each mip level quarters the texel count, so half the log2 of
                        // sample-to-texel solid angle picks the level. sin(polar) is sqrt(1 -
                        // y^2), and its 0.001 floor stops the poles from driving the lod to
                        // infinity. Example: a ratio of 16 gives lod 2.
                        var lod = 0.5f * MathF.Log2(sampleSolidAngle / (texelSolidAngle * MathF.Max(MathF.Sqrt(MathF.Max(0f, 1f - reflected.Y * reflected.Y)), 0.001f)));
                        // The +1 shifts every read one level blurrier, so the ratio of 16 reads
                        // level 3. The clamp keeps the lod inside the pyramid.
                        radiance += SampleChain(chain, Math.Clamp(lod + 1f, 0f, maxLevel), reflected) * ndotl;
                        total += ndotl;
                    }

                    // Samples are averaged with NdotL weights; a texel with no valid sample stays
                    // black.
                    result[(y * size) + x] = total > 0f ? radiance / total : Vector3.Zero;
                }
            }

            // Packing happens inside each task, so only half-float faces leave the loop.
            faces[face] = Pack(result, scale);
        });
        return faces;
    }

    private static ushort[][] SampleLevel0(RadianceHdrImage source, int size, float scale)
    {
        var faces = new ushort[6][];
        Parallel.For(0, 6, face =>
        {
            var texels = new Vector3[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Each cube texel centre is mapped to equirectangular coordinates and read
                    // once, with no lobe filtering.
                    var (u, v) = EnvironmentCubemap.ToEquirectangular(EnvironmentCubemap.TexelDirection(face, x, y, size));
                    texels[(y * size) + x] = source.Sample(u, v);
                }
            }

            faces[face] = Pack(texels, scale);
        });
        return faces;
    }

    /// <summary>The mip pyramid of the map, halved until it is no wider than 4 or no taller
    /// than 2 texels.</summary>
    public static IReadOnlyList<RadianceHdrImage> BuildChain(RadianceHdrImage image)
    {
        var chain = new List<RadianceHdrImage> { image };
        // Halving continues while the map is wider than 4 and taller than 2. When each step halves
        // both sides, a 1024x512 map yields 9 levels ending at 4x2.
        while (chain[^1].Width > 4 && chain[^1].Height > 2)
        {
            chain.Add(chain[^1].Downsample(2));
        }

        return chain;
    }

    /// <summary>The smallest level still at least <paramref name="width"/> wide.</summary>
    private static RadianceHdrImage ChainLevelForWidth(IReadOnlyList<RadianceHdrImage> chain, int width)
    {
        var selected = chain[0];
        // Widths shrink along the chain, so the last match is the smallest level still wide
        // enough. When none matches, chain[0] is returned.
        foreach (var level in chain)
        {
            if (level.Width >= width)
            {
                selected = level;
            }
        }

        return selected;
    }

    /// <summary>Filtered within each level and blended linearly between the two levels around
    /// <paramref name="lod"/>.</summary>
    private static Vector3 SampleChain(IReadOnlyList<RadianceHdrImage> chain, float lod, Vector3 direction)
    {
        var (u, v) = EnvironmentCubemap.ToEquirectangular(direction);
        // Callers pass a lod already clamped to the chain, so low is a valid index. At the top
        // level high equals low and no blend happens.
        var low = (int)MathF.Floor(lod);
        var high = Math.Min(low + 1, chain.Count - 1);
        var t = lod - low;
        var a = chain[low].Sample(u, v);
        // Example: lod 2.25 mixes levels 2 and 3 at 75% and 25%.
        return t > 0f && high != low ? Vector3.Lerp(a, chain[high].Sample(u, v), t) : a;
    }

    /// <summary>Hammersley point <paramref name="i"/> of <paramref name="count"/>: the centred
    /// index and the base-2 radical inverse of <paramref name="i"/>.</summary>
    public static (float U, float V) Hammersley(int i, int count)
    {
        var bits = (uint)i;
        // These swaps reverse all 32 bits of the index, giving its base-2 radical inverse: index 1
        // becomes 0.5, 2 becomes 0.25 and 3 becomes 0.75.
        bits = (bits << 16) | (bits >> 16);
        bits = ((bits & 0x55555555u) << 1) | ((bits & 0xAAAAAAAAu) >> 1);
        bits = ((bits & 0x33333333u) << 2) | ((bits & 0xCCCCCCCCu) >> 2);
        bits = ((bits & 0x0F0F0F0Fu) << 4) | ((bits & 0xF0F0F0F0u) >> 4);
        bits = ((bits & 0x00FF00FFu) << 8) | ((bits & 0xFF00FF00u) >> 8);
        // The factor scales the reversed 32-bit value into the unit interval. U is offset by half
        // a step so the points sit mid-interval.
        return ((i + 0.5f) / count, bits * 2.3283064e-10f);
    }

    public static ushort[] Pack(Vector3[] texels, float scale)
    {
        var halves = new ushort[texels.Length * 4];
        // Alpha is always written as 1 so each face is a complete RGBA half-float image.
        var opaque = BitConverter.HalfToUInt16Bits((Half)1f);
        for (var i = 0; i < texels.Length; i++)
        {
            var value = texels[i] * scale;
            halves[(i * 4) + 0] = ToHalf(value.X);
            halves[(i * 4) + 1] = ToHalf(value.Y);
            halves[(i * 4) + 2] = ToHalf(value.Z);
            halves[(i * 4) + 3] = opaque;
        }

        return halves;
    }

    public static ushort ToHalf(float value)
    {
        // NaN and non-positive values become 0, and values above 65504, the largest finite half,
        // are clamped. So packed faces hold no NaN, infinity or negative radiance.
        if (float.IsNaN(value) || value <= 0f)
        {
            return 0;
        }

        return BitConverter.HalfToUInt16Bits((Half)MathF.Min(value, 65504f));
    }
}
