using System;
using System.Numerics;

namespace OblaRo.Media;

/// <summary>The directional light's shadow map, isolated as pure so the projection and the bias are testable without a GL context.</summary>
internal static class ModelShadowMap
{
    /// <summary>The map is square; this is its size on the hardware build.</summary>
    public const int MapSize = 2048;

    /// <summary>The map's size on the software build, one notch down.</summary>
    public const int MapSizeSoftware = 1024;

    /// <summary>The size of the depth map bound when no real shadow map is allocated, so the sampler always has something bound.</summary>
    public const int PlaceholderSize = 16;

    /// <summary>The frustum covers the model's bounding sphere plus this margin so an edge silhouette or a receiver near the boundary is never clipped.</summary>
    public const float Margin = 1.02f;

    /// <summary>The darkest a fully shadowed fragment can get, as a fraction of its lit colour.</summary>
    public const float ShadowFloor = 0.2f;

    /// <summary>The PCF kernel's width in texels.</summary>
    public const float PenumbraTexels = 1.5f;

    /// <summary>The map's square size on this build: full on the hardware renderer, one notch down on the software one.</summary>
    public static int SizeFor(bool software) => software ? MapSizeSoftware : MapSize;

    /// <summary>Renders the item's depth from the directional light's point of view and reads it back while shading. <paramref name="lightDirection"/> is the
    /// unit direction <em>toward</em> the light, so the light sits that way from the mesh's bounding centre.</summary>
    public static (Matrix4x4 View, Matrix4x4 Projection, float TexelWorldSize) LightSpace(
        Vector3 lightDirection, Vector3 centre, float radius, int mapSize)
    {
        if (mapSize <= 0) { throw new ArgumentOutOfRangeException(nameof(mapSize)); }
        radius = Math.Max(radius, 1e-6f);

        // A zero-length direction falls back to a light straight overhead instead of producing
        // NaNs.
        Vector3 toLight = lightDirection.LengthSquared() > 1e-12f ? Vector3.Normalize(lightDirection) : Vector3.UnitY;
        // The eye sits two radii from the centre, so the sphere spans depths from radius to three
        // radii, plus the margin.
        var eye = centre + toLight * (2f * radius);
        // LookAt degenerates when the direction is collinear with up, so fall back to another up axis there.
        var up = MathF.Abs(toLight.Y) > 0.99f ? Vector3.UnitZ : Vector3.UnitY;

        var lightSpace = Matrix4x4.CreateLookAt(eye, centre, up);
        float halfSize = radius * Margin;
        // Orthographic projection in the GL -1 ↔ 1 clip-depth convention.
        var projection = CreateOrthographicGl(2f * halfSize, 2f * halfSize, 2f * radius - halfSize, 2f * radius + halfSize);
        // The texel world size feeds NormalOffset and DepthBias. Example: radius 1 on a 2048 map
        // gives about 0.001.
        return (lightSpace, projection, 2f * halfSize / mapSize);
    }

    /// <summary>The depth map's range (far − near), which the depth bias is scaled by.</summary>
    public static float DepthRange(float radius) => 2f * Math.Max(radius, 1e-6f) * Margin;

    /// <summary>
    /// M33 and M43 map near to -1 and far to +1. Matrix4x4.CreateOrthographic maps depth to 0 to 1
    /// instead.
    /// </summary>
    public static Matrix4x4 CreateOrthographicGl(float width, float height, float near, float far)
    {
        // A degenerate box would divide by zero or flip the depth.
        if (width <= 0f || height <= 0f || far <= near)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "an orthographic box needs positive extents and far beyond near");
        }
        var matrix = Matrix4x4.Identity;
        matrix.M11 = 2f / width;
        matrix.M22 = 2f / height;
        // The sign is negative because a right-handed view looks down -Z. Example: near 1 and far
        // 3 give -1, and view depth -1 lands at clip -1.
        matrix.M33 = -2f / (far - near);
        matrix.M43 = -(far + near) / (far - near);
        return matrix;
    }

    /// <summary>How far the compared depth is pushed away from the light, along the surface normal, before the map is sampled. Grazing receivers get the
    /// most of it, where self-shadowing is worst; a face the light hits head-on gets none.</summary>
    public static float NormalOffset(float texelWorldSize, float ndotl) => texelWorldSize * (1f - Math.Clamp(ndotl, 0f, 1f));

    /// <summary>
    /// The bias is one texel's world size expressed in normalised depth. The floor guards against a
    /// zero range.
    /// </summary>
    public static float DepthBias(float texelWorldSize, float depthRange) => texelWorldSize / Math.Max(depthRange, 1e-9f);

    /// <summary>Grows with the slope of the light-space depth gradient: ×1 facing the light head-on, ×3 at a grazing angle where self-shadowing acne peaks.</summary>
    public static float SlopeScaledBias(float depthBias, float ndotl) => depthBias * (1f + 2f * (1f - Math.Clamp(ndotl, 0f, 1f)));

    /// <summary>Parses the override: anything unrecognised keeps the default.</summary>
    public static ModelShadowMode ParseMode(string? value, bool supported) =>
        value?.Trim().ToLowerInvariant() switch { "off" or "false" or "0" => ModelShadowMode.Off, "on" or "true" or "1" => ModelShadowMode.On, "debug" or "view" => ModelShadowMode.View, null => supported ? ModelShadowMode.On : ModelShadowMode.Off, _ => supported ? ModelShadowMode.On : ModelShadowMode.Off };
}
