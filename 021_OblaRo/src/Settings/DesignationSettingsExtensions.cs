using OblaRo.Spatial;

namespace OblaRo.Settings;

/// <summary>
/// Turns the video size and position presets into scale factors and normalized offsets for layout.
/// </summary>
public static class DesignationSettingsExtensions
{
    /// <summary>
    ///     Gets the scale factor for a preset's scaled size - e.g. 'full' => 1f, half => 0.5f
    /// </summary>
    /// <param name="videoSizePreset">The size preset</param>
    /// <returns>The relative scale factor for the preset</returns>
    public static float ToScaleFactor(this VideoSizePreset videoSizePreset)
        => videoSizePreset switch
        {
            VideoSizePreset.QuarterScreen => 0.5f,
            VideoSizePreset.SixthScreen => 0.3333f,
            VideoSizePreset.EighthScreen => 0.25f,
            _ => 1f
        };

    /// <summary>
    ///     Gets the normalized offset of a specific location with the provided scale
    /// </summary>
    /// <param name="preset">The preset position</param>
    /// <param name="size">The size preset that determines the scale</param>
    /// <returns>The <see cref="Vector" /> describing the offset</returns>
    public static Vector ToNormalizedOffset(this VideoPositionPreset preset, VideoSizePreset size)
    {
        // Offsets keep the scaled video inside a unit square whose origin is the top left. With
        // scale 1, every preset gives (0, 0).
        var scale = ToScaleFactor(size);

        // Example: BottomRight with QuarterScreen gives (0.5, 0.5), and MiddleRight with
        // EighthScreen gives (0.75, 0.375). TopLeft and unlisted values fall to (0, 0).
        return preset switch
        {
            VideoPositionPreset.BottomRight => new Vector(1f - scale, 1f - scale),
            VideoPositionPreset.BottomLeft => new Vector(0, 1f - scale),
            VideoPositionPreset.MiddleRight => new Vector(1f - scale, 0.5f - (scale / 2f)),
            VideoPositionPreset.MiddleLeft => new Vector(0, 0.5f - (scale / 2f)),
            VideoPositionPreset.TopRight => new Vector(1f - scale, 0),
            _ => new Vector(0, 0)
        };
    }

    /// <summary>
    /// Each of these predicates lists its presets explicitly, so a value not listed returns false.
    /// </summary>
    public static bool IsRight(this VideoPositionPreset preset) =>
        preset is VideoPositionPreset.TopRight or VideoPositionPreset.MiddleRight or VideoPositionPreset.BottomRight;

    public static bool IsLeft(this VideoPositionPreset preset) =>
        preset is VideoPositionPreset.TopLeft or VideoPositionPreset.MiddleLeft or VideoPositionPreset.BottomLeft;

    public static bool IsTop(this VideoPositionPreset preset) =>
        preset is VideoPositionPreset.TopLeft or VideoPositionPreset.TopRight;

    public static bool IsMiddle(this VideoPositionPreset preset) =>
        preset is VideoPositionPreset.MiddleLeft or VideoPositionPreset.MiddleRight;

    public static bool IsBottom(this VideoPositionPreset preset) =>
        preset is VideoPositionPreset.BottomLeft or VideoPositionPreset.BottomRight;
}
