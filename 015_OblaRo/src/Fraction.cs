using System.Globalization;

namespace OblaRo;

/// <summary>
/// Represents a floating-point fraction.
/// </summary>
public readonly struct Fraction
{
    // -
    // Fields
    // -

    private readonly float _denominatorOffset;
    /// <summary>
    /// The denominator is stored as an offset from 1, so default(Fraction) reads as 0/1 instead of
    /// a zero denominator.
    /// </summary>
    private const float _denominatorOrigin = 1;

    // -
    // Constructors
    // -

    /// <summary>
    /// Initializes a new instance of the <see cref="Fraction"/> class.
    /// </summary>
    /// <param name="numerator">The numerator of the fraction.</param>
    /// <param name="denominator">The denominator of the fraction.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when the denominator is zero, as a fraction cannot have a zero denominator.
    /// </exception>
    public Fraction(float numerator, float denominator)
    {
        if (denominator == 0)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be non-zero."));

        Numerator = numerator;
        _denominatorOffset = denominator - _denominatorOrigin;

        // Computed once here. A default instance skips the constructor and keeps Quotient at 0.
        Quotient = Numerator / denominator;
        // Tolerance absorbs rounding, e.g. 20001/20000 gives 1.00005 and still counts as unity.
        IsUnity = Math.Abs(Quotient - 1) < 1e-4;
    }

    // -
    // Methods
    // -

    public override bool Equals(object? obj)
    {
        // Compares the exact parts, not the value, so 1/2 and 2/4 are not equal.
        if (obj is Fraction f)
            if (f.Numerator == Numerator)
                return f.Denominator == Denominator;

        return false;
    }

    /// <summary>
    /// The product keeps equal fractions on equal hashes, e.g. 3/4 and 4/3 both hash from 3*4.
    /// </summary>
    public override int GetHashCode() 
        => Numerator.GetHashCode() * Denominator.GetHashCode();

    public override string ToString() 
        => $"{Numerator.ToStringInvariant()}/{Denominator.ToStringInvariant()}";

    public static bool operator ==(Fraction x, Fraction y) 
        => x.Equals(y);

    public static bool operator !=(Fraction x, Fraction y) 
        => !x.Equals(y);

    // -
    // Properties
    // -

    public bool IsZero => Math.Abs(Quotient) < 1e-4;
    public bool IsUnity { get; }
    public float Numerator { get; }
    public float Denominator 
        => _denominatorOrigin + _denominatorOffset;
    public float Quotient { get; }
}

/// <summary>
/// Represents an integer fraction.
/// </summary>
public readonly struct FractionI
{
    // -
    // Fields
    // -

    private readonly int _denominatorOffset;
    /// <summary>
    /// Offset from 1, so default(FractionI) reads as 0/1 instead of a zero denominator.
    /// </summary>
    private const int _denominatorOrigin = 1;

    // -
    // Constructors
    // -

    /// <summary>
    /// Initializes a new instance of the <see cref="FractionI"/> class.
    /// </summary>
    /// <param name="numerator">The numerator of the fraction.</param>
    /// <param name="denominator">The denominator of the fraction.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when the denominator is zero, as a fraction cannot have a zero denominator.
    /// </exception>
    public FractionI(int numerator, int denominator)
    {
        if (denominator == 0)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be non-zero."));

        Numerator = numerator;
        _denominatorOffset = denominator - _denominatorOrigin;

        // The cast makes the division floating-point, so 1/2 gives 0.5 instead of 0.
        Quotient = (float) Numerator / denominator;
        IsUnity = Math.Abs(Quotient - 1) < 1e-4;
    }

    // -
    // Methods
    // -

    public override bool Equals(object? obj)
    {
        if (obj is FractionI f)
            if (f.Numerator == Numerator)
                return f.Denominator == Denominator;

        return false;
    }

    public override int GetHashCode() 
        => Numerator.GetHashCode() * Denominator.GetHashCode();

    public override string ToString() 
        => $"{Numerator.ToStringInvariant()}/{Denominator.ToStringInvariant()}";

    public static bool operator ==(FractionI x, FractionI y) 
        => x.Equals(y);

    public static bool operator !=(FractionI x, FractionI y) 
        => !x.Equals(y);

    /// <summary>
    /// Converts the string representation of a fraction to its <see cref="FractionI"/> equivalent.
    /// </summary>
    /// <param name="str">A string containing a fraction to convert.</param>
    /// <param name="value">
    /// When this method returns, contains the <see cref="FractionI"/> equivalent of the fraction
    /// contained in <paramref name="str"/> if the conversion succeeded. If the conversion failed,
    /// contains the default value. This parameter is passed uninitialized.
    /// </param>
    /// <returns><c>true</c> if <paramref name="str"/> was parsed successfully; otherwise, <c>false</c>.</returns>
    public static bool TryParse(string? str, out FractionI value)
    {
        value = default;
        // An input such as "1/2/3" splits into three tokens and is rejected.
        var tokens = str?.Split('/');

        if (tokens is not { Length: 2 })
            return false;

        // Each part is trimmed, so "3 / 4" parses as 3/4.
        if (int.TryParse(tokens[0]?.Trim(), CultureInfo.InvariantCulture, out var n))
            if (int.TryParse(tokens[1]?.Trim(), CultureInfo.InvariantCulture, out var d))
                if (d != 0)
                {
                    // The zero check above makes "1/0" return false here instead of reaching the
                    // constructor's throw.
                    value = new FractionI(n, d);
                    return true;
                }

        return false;
    }

    // -
    // Properties
    // -

    public bool IsZero => Math.Abs(Quotient) < 1e-4;
    public bool IsUnity { get; }
    public int Numerator { get; }
    public int Denominator 
        => _denominatorOrigin + _denominatorOffset;
    public float Quotient { get; }
}
