using System.Globalization;

namespace OblaRo;

/// <summary>
/// How far apart two values may be and still count as equivalent: a fixed offset
/// (<see cref="ToleranceMode.Offset"/>) or a fraction of the larger magnitude
/// (<see cref="ToleranceMode.PercentDifference"/>, e.g. 0.01 for 1%).
/// </summary>
public readonly struct Tolerance
{
    /// <summary>
    /// Only equal values match.
    /// </summary>
    public static Tolerance None { get; } = new(ToleranceMode.Offset, 0f);

    /// <summary>
    /// The offset used where no tolerance is given.
    /// </summary>
    public static Tolerance DefaultOffset { get; } = Offset(1e-05f);

    public Tolerance(ToleranceMode mode, float value)
    {
        Mode = mode;
        Value = value;
    }

    public ToleranceMode Mode { get; }

    public float Value { get; }

    /// <summary>
    /// Values match when they differ by at most <paramref name="incrementCount"/> units.
    /// </summary>
    public static Tolerance Offset(float incrementCount) => new(ToleranceMode.Offset, incrementCount);

    public bool AreWithinTolerance(float a, float b) => AreWithinTolerance((double)a, b);

    public bool AreWithinTolerance(double a, double b)
    {
        // Equal values match in any mode, infinities included; NaN matches nothing.
        if (a == b)
            return true;

        var difference = Math.Abs(a - b);
        return Mode == ToleranceMode.PercentDifference
            ? difference <= Value * Math.Max(Math.Abs(a), Math.Abs(b))
            : difference <= Value;
    }

    /// <summary>
    /// Gives the mode and the value, e.g. "Offset 360", as <see cref="TryParse"/> reads them.
    /// </summary>
    public override string ToString() => Mode + " " + Value.ToString("R", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, out Tolerance result)
    {
        result = default;
        var parts = s?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts is not { Length: 2 }
            || !Enum.TryParse(parts[0], out ToleranceMode mode)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return false;

        result = new Tolerance(mode, value);
        return true;
    }
}
