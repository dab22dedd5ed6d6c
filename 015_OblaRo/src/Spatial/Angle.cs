using OblaRo.Extensions;

namespace OblaRo.Spatial;

/// <summary>
/// Represents an angle, providing support for both degrees and radians, and includes methods for comparison, rotation detection, and equivalence evaluation.
/// </summary>
/// <remarks>
/// The <see cref="Angle"/> struct stores angle values internally as radians, and exposes properties for both degrees and radians.
/// It supports value equality, comparison, and arithmetic rotation semantics. The struct also provides utility properties to help
/// determine if the angle represents a rotation, and in which direction, with support for equivalence checks using tolerance.
/// </remarks>
public readonly struct Angle : IEquatable<Angle>, IEquivalence, IComparable, IComparable<Angle>
{
    /// <summary>
    /// Gets an angle of zero degrees.
    /// </summary>
    public static Angle Zero { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Angle"/> structure using the specified angle value and units.
    /// </summary>
    /// <remarks>
    /// If the angle value is negative, it is normalized to the equivalent positive angle within the range [0, 360) degrees or
    /// [0, 2π) radians. For example, an input of -90 degrees will result in an angle of 270 degrees.
    /// </remarks>
    /// <param name="angle">The numerical value of the angle to represent. This value cannot be NaN or infinity.</param>
    /// <param name="units">The units in which the angle is expressed. Specify <see cref="AngleUnits.Degrees"/> or <see cref="AngleUnits.Radians"/>.</param>
    public Angle(float angle, AngleUnits units = AngleUnits.Degrees)
    {
        // Infinity must be rejected here because its remainder below is NaN. NaN would pass
        // through the normalizing unchanged.
        Guard.IsNotNanOrInfinity(angle);

        // Radians are converted in double and narrowed once, so π/2 becomes 90 degrees before
        // normalizing.
        var degrees = units == AngleUnits.Degrees ? angle : (float)(angle * (180.0 / Math.PI));

        // normalize (lots)
        degrees %= 360;
        // -360 leaves a remainder of -0, stored as 0 as the turn-by-turn loop stored it.
        if (degrees == 0) degrees = 0;
        while (degrees < 0) degrees += 360;
        while (degrees >= 360) degrees -= 360;

        // Degrees now lies in [0, 360): -90 stores 270, and both 720 and 360 store 0. The
        // remainder leaves each loop at most one full turn, however large the input.
        Degrees = degrees;
        // Radians is derived from the normalized degrees, so both properties describe the same
        // normalized angle.
        Radians = (float)(degrees * (Math.PI / 180.0));
    }

    /// <summary>
    /// Gets a value indicating whether the angle represents a quarter rotation to the left or right.
    /// </summary>
    public bool IsTransposed => IsRotatedLeft || IsRotatedRight;

    /// <summary>
    /// Gets a value indicating whether or not the angle represents any rotation.
    /// </summary>
    public bool IsRotated => !Degrees.IsEquivalentToZero();

    /// <summary>
    /// Gets a value indicating whether the angle represents a left rotation.
    /// </summary>
    public bool IsRotatedLeft => Degrees.IsBetween(225f, 315f);

    /// <summary>
    /// Gets a value indicating whether the angle represents a right rotation.
    /// </summary>
    public bool IsRotatedRight => Degrees.IsBetween(45f, 135f);

    /// <summary>
    /// Gets the current angle value, expressed in degrees.
    /// </summary>
    public float Degrees { get; }

    /// <summary>
    /// Gets the current angle value, expressed in radians.
    /// </summary>
    public float Radians { get; }

    /// <summary>
    /// Serves as the default hash function.
    /// </summary>
    public override int GetHashCode() => Radians.GetHashCode();

    /// <summary>Compares the current instance with another Angle and indicates whether the current instance precedes, follows, or occurs in the same position as the other.</summary>
    /// <param name="other">The <see cref="Angle"/> to compare with the current instance.</param>
    /// <returns>A value that indicates the relative positions of the two Angle instances in the sort order:
    /// a negative number if the current instance precedes <paramref name="other"/>, zero if they are equal, or a positive number
    /// if the current instance follows <paramref name="other"/>.</returns>
    public int CompareTo(Angle other) => Comparer<float>.Default.Compare(Radians, other.Radians);

    /// <summary>Returns a string that represents the current Angle value, formatted in degrees with three decimal places.</summary>
    /// <returns>A string containing the angle value in degrees, rounded to three decimal places.</returns>
    /// <remarks>The value returned by this method is independent of the angle’s units, as it always represents the value in degrees.
    /// For very large or very small values, the result may be rounded to three decimal places for readability.</remarks>
    public override string ToString() => $"{Degrees:N3}";

    /// <summary>Determines whether the current instance is equal to another Angle value.</summary>
    /// <param name="other">The Angle value to compare with the current instance.</param>
    /// <returns>true if the current instance has the same value as <paramref name="other"/>; otherwise, false.</returns>
    public bool Equals(Angle other) => CompareTo(other) == 0;

    /// <summary>Compares the current instance with another object and determines the relative order of the values.</summary>
    /// <param name="obj">An object to compare with this instance. The object must be an Angle; otherwise, this method assumes the other instance is greater.</param>
    /// <returns>A signed integer that indicates the relative order of the objects being compared. Returns a negative value if this instance precedes the specified object, zero if they are equal, or a positive value if this instance follows the specified object.</returns>
    public int CompareTo(object? obj) => obj is Angle angle ? CompareTo(angle) : 1;

    /// <summary>Compares two Angle values and returns an integer that indicates their relative order.</summary>
    /// <param name="left">The first Angle to compare.</param>
    /// <param name="right">The second Angle to compare.</param>
    public static int Compare(Angle left, Angle right) => left.CompareTo(right);

    /// <summary>Determines whether the specified object is equal to the current Angle instance.</summary>
    /// <param name="obj">The object to compare with the current Angle instance.</param>
    /// <returns>true if the specified object is an Angle and equal to the current instance; otherwise, false.</returns>
    public override bool Equals(object? obj)
    {
        // Equality is exact on Radians, which matches GetHashCode; use IsEquivalent for tolerant
        // matching. Because values are normalized, new Angle(360) equals Angle.Zero.
        return obj is Angle angle && Equals(angle);
    }

    /// <summary>
    /// The IEquivalence members accept any object and return false for anything that is not an
    /// Angle, including null.
    /// </summary>
    bool IEquivalence.IsEquivalent(object? other) => other is Angle angle && IsEquivalent(angle);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is Angle angle && IsEquivalent(angle, tolerance);

    /// <summary>
    /// Determines whether the current angle is equivalent to another angle within the default tolerance.
    /// </summary>
    /// <param name="other">The angle to compare with the current angle.</param>
    /// <returns>true if the current angle is equivalent to the specified angle; otherwise, false.</returns>
    public bool IsEquivalent(Angle other) => IsEquivalent(other, Tolerance.Offset(0.01f));

    /// <summary>
    /// Determines whether the current angle is equivalent to another angle within a specified tolerance.
    /// </summary>
    /// <param name="other">The angle to compare with the current angle.</param>
    /// <param name="tolerance">The tolerance within which the angles are considered equivalent.</param>
    /// <returns>true if the current angle is equivalent to the specified angle within the given tolerance; otherwise, false.</returns>
    public bool IsEquivalent(Angle other, Tolerance tolerance) => Radians.IsEquivalent(other.Radians, tolerance);

    /// <summary>
    /// Attempts to parse a string representation of an angle and convert it to an Angle value.
    /// </summary>
    /// <param name="s">A string representing the angle to convert. The string should contain a valid floating-point number; leading and
    /// trailing whitespace are ignored.</param>
    /// <param name="value">When this method returns, contains the Angle equivalent of the angle specified in s, if the conversion succeeded, or
    /// default if the conversion failed.</param>
    /// <returns>true if s was successfully parsed as an angle; otherwise, false.</returns>
    public static bool TryParse(string? s, out Angle value)
    {
        // Parses in the current culture and always as degrees, so "-90" yields an angle of 270
        // degrees.
        if (!float.TryParse(s, out var floatValue) || !float.IsFinite(floatValue))
        {
            value = default;
            return false;
        }

        value = new Angle(floatValue, AngleUnits.Degrees);
        return true;
    }

    public static bool operator ==(Angle left, Angle right) => left.Equals(right);

    public static bool operator !=(Angle left, Angle right) => !(left == right);

    /// <summary>
    /// Ordering follows the normalized value, so 350 degrees sorts after 10 degrees. Distance
    /// across zero is not considered: 359 and 1 degrees differ by about 6.25 radians.
    /// </summary>
    public static bool operator <(Angle left, Angle right) => Compare(left, right) < 0;

    public static bool operator >(Angle left, Angle right) => Compare(left, right) > 0;

    public static bool operator <=(Angle left, Angle right) => Compare(left, right) <= 0;

    public static bool operator >=(Angle left, Angle right) => Compare(left, right) >= 0;

    /// <summary>
    /// Sums wrap through the constructor: 350 + 20 degrees gives 10 degrees, and 10 - 20 degrees
    /// gives 350.
    /// </summary>
    public static Angle operator +(Angle left, Angle right) => new(left.Radians + right.Radians, AngleUnits.Radians);

    public static Angle operator -(Angle left, Angle right) => new(left.Radians - right.Radians, AngleUnits.Radians);

    /// <summary>
    /// Divides a scalar by the angle in radians: 1 / 90 degrees is 1 / 1.5708 = 0.6366 radians,
    /// about 36.5 degrees. Guard rejects a zero angle before the division.
    /// </summary>
    public static Angle operator /(float left, Angle right)
    {
        Guard.AreNotEqual(right.Radians, 0, nameof(right.Radians));
        return new Angle(left / right.Radians, AngleUnits.Radians);
    }

    /// <summary>
    /// Guard rejects a zero divisor before the quotient reaches the constructor.
    /// </summary>
    public static Angle operator /(Angle left, float right)
    {
        Guard.AreNotEqual(right, 0);
        return new Angle(left.Radians / right, AngleUnits.Radians);
    }

    /// <summary>
    /// Scaling wraps as well: 2 * 200 degrees gives 400, which is stored as 40.
    /// </summary>
    public static Angle operator *(float left, Angle right) => new(left * right.Radians, AngleUnits.Radians);

    public static Angle operator *(Angle left, float right) => new(right * left.Radians, AngleUnits.Radians);

    /// <summary>
    /// Multiplies the radian values, not the degrees: 90 * 90 degrees is 1.5708 squared, 2.4674
    /// radians, about 141.4 degrees.
    /// </summary>
    public static Angle operator *(Angle left, Angle right) => new(right.Radians * left.Radians, AngleUnits.Radians);
}
