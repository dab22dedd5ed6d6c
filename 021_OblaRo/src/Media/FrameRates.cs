namespace OblaRo.Media;

/// <summary>
/// The common video frame rates as exact fractions.
/// </summary>
public static class FrameRates
{
    /// <summary>29.97 frames a second (30000/1001).</summary>
    public static FractionI Ntsc { get; } = new(30_000, 1_001);

    /// <summary>25 frames a second.</summary>
    public static FractionI Pal { get; } = new(25, 1);

    /// <summary>24 frames a second.</summary>
    public static FractionI Film { get; } = new(24, 1);

    /// <summary>23.976 frames a second (24000/1001).</summary>
    public static FractionI NtscFilm { get; } = new(24_000, 1_001);
}
