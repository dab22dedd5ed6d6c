using System;
using System.Numerics;

namespace OblaRo.Media;

/// <summary>The ground-shadow map's pure halves: where the floor and the cast depth span sit given the meshes' extent, how strongly the shadow shows
/// by height and view angle, and how the override is parsed. Kept pure so the geometry is unit-testable without a GL context.</summary>
internal static class ModelGroundShadow
{
    /// <summary>The map's own square size. Tighter than <see cref="ModelShadowMap"/> because the frame is fitted to the caster's bounds.</summary>
    public const int MapSize = 512;

    /// <summary>The software build's size, one notch down.</summary>
    public const int MapSizeSoftware = 256;

    /// <summary>How far the floor plane sits below the caster, as a fraction of its bounding radius.</summary>
    public const float FloorOffsetFraction = 0.002f;

    /// <summary>How far the cast frame's depth span reaches past the bounds on either side of the floor plane.</summary>
    public const float Margin = 0.25f;

    /// <summary>How dark the ground shadow gets at full strength.</summary>
    public const float Intensity = 0.35f;

    /// <summary>The blur step, in map texels, that softens the ground shadow.</summary>
    public const float BlurStepTexels = 3.5f;

    /// <summary>The view elevation, in degrees above the floor, at which the ground shadow starts to fade in.</summary>
    public const float FadeStartDegrees = 2f;

    /// <summary>The view elevation, in degrees above the floor, at which the ground shadow is fully faded in.</summary>
    public const float FadeEndDegrees = 12f;

    /// <summary>
    /// The software build gets the smaller map; every other caller gets the full size.
    /// </summary>
    public static int SizeFor(bool software) => software ? MapSizeSoftware : MapSize;

    /// <summary>The floor plane's world height: just under the mesh's lowest point, so the contact shadow reads beneath the model rather than on a
    /// plane the model intersects.</summary>
    public static float FloorHeight(float lowestY, float radius) => lowestY - MathF.Max(radius, 1e-6f) * FloorOffsetFraction;

    /// <summary>The lowest world point among the eight corners of an object-space bounding box under a world matrix — an exact bound for an affine
    /// transform.</summary>
    public static float LowestY(Vector3 min, Vector3 max, Matrix4x4 world)
    {
        // Starting at positive infinity lets the first transformed corner always win the first
        // comparison.
        float lowest = float.PositiveInfinity;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, so 0 to 7 visits each corner
            // exactly once.
            var corner = new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            // Only Y is kept, because the floor sits at the lowest world height whatever the
            // rotation.
            lowest = MathF.Min(lowest, Vector3.Transform(corner, world).Y);
        }
        return lowest;
    }

    /// <summary>Places the cast camera <em>under</em> the mesh, looking up through its underside at the bounding centre, with a square orthographic
    /// frame a quarter wider than the bounding radius.</summary>
    public static (Matrix4x4 View, Matrix4x4 Projection, float Half, float TexelSize) FitFromBelow(Vector3 centre, float radius, int mapSize)
    {
        // A zero or negative map size would give a meaningless texel size.
        if (mapSize <= 0) { throw new ArgumentOutOfRangeException(nameof(mapSize)); }
        // A zero radius would collapse the frame and the depth span, so it is floored at a tiny
        // positive value.
        radius = MathF.Max(radius, 1e-6f);
        // The eye sits two radii straight below the centre. UnitZ is the up axis because UnitY is
        // collinear with the view direction.
        var lightSpace = Matrix4x4.CreateLookAt(centre - Vector3.UnitY * (2f * radius), centre, Vector3.UnitZ);
        // Example: radius 2 gives a half width of 2.5, a frame 5 wide.
        float half = radius * 1.25f;
        float depthMargin = radius * 1.02f;
        // Example: radius 2 gives near 4 - 2.04 = 1.96 and far 6.04, which brackets the whole
        // sphere around the centre at depth 4.
        var projection = ModelShadowMap.CreateOrthographicGl(2f * half, 2f * half, 2f * radius - depthMargin, 2f * radius + depthMargin);
        // Example: a 5-wide frame on a 512 map gives texels about 0.0098 world units across.
        return (lightSpace, projection, half, 2f * half / mapSize);
    }

    /// <summary>The near and far depths of the cast frame's span for a given bounding radius.</summary>
    public static (float Near, float Far) DepthSpan(float radius)
    {
        // The same tiny-radius floor as FitFromBelow, so a zero radius still gives a finite span.
        radius = MathF.Max(radius, 1e-6f);
        return (2f * radius - radius * 1.02f, 2f * radius * 1.02f);
    }

    /// <summary>How much of the shadow is allowed to exist at a given height above the floor plane — strongest on the floor, gone by the model's
    /// bounding radius.</summary>
    public static float HeightFalloff(float height, float radius)
    {
        // Heights below the floor clamp to full strength, and heights at or beyond one radius
        // clamp to none.
        float t = 1f - Math.Clamp(height / Math.Max(radius, 1e-6f), 0f, 1f);
        // Squaring makes the fade drop fast near the floor. Example: half a radius up gives 0.5²,
        // which is 0.25.
        return t * t;
    }

    /// <summary>How visible the plane is from a given eye: 0 at or below it, rising smoothly from <see cref="FadeStartDegrees"/> to
    /// <see cref="FadeEndDegrees"/> of elevation, because a plane seen nearly edge-on only shows its horizon.</summary>
    public static float ViewFade(Vector3 eye, Vector3 centre, float floorY)
    {
        float rise = eye.Y - floorY;
        // An eye level with or under the floor sees none of the shadow.
        if (rise <= 0f) { return 0f; }
        // Only the horizontal distance counts, so the angle is the eye's elevation seen from the
        // centre.
        float across = MathF.Sqrt((eye.X - centre.X) * (eye.X - centre.X) + (eye.Z - centre.Z) * (eye.Z - centre.Z));
        // The floor at 1e-6 keeps an eye straight overhead at 90 degrees rather than dividing by
        // zero. The 2 matches FadeStartDegrees.
        float angle = MathF.Atan2(rise, MathF.Max(across, 1e-6f)) * 180f / MathF.PI - 2f;
        // The 10 is the span from FadeStartDegrees to FadeEndDegrees. Example: 7 degrees of
        // elevation gives t = 0.5.
        float t = Math.Clamp(angle / 10f, 0f, 1f);
        // Smoothstep gives a zero slope at both ends, so the fade has no visible kink. At t = 0.5
        // it yields 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>Parses the override: anything unrecognised keeps the shadow on.</summary>
    public static ModelGroundShadowMode ParseMode(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "off" or "false" or "0" => ModelGroundShadowMode.Off,
            "on" or "true" or "1" => ModelGroundShadowMode.On,
            "debug" or "view" => ModelGroundShadowMode.View,
            "always" => ModelGroundShadowMode.Always,
            _ => ModelGroundShadowMode.On,
        };
}
