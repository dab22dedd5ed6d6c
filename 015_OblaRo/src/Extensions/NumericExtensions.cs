using System.Globalization;
using OblaRo.Collections;
using OblaRo.Comparers;

namespace OblaRo.Extensions;

/// <summary>
/// Numeric-related helper extensions for <see cref="IReadOnlyList{T}" />, <see cref="IReadOnlyArray{T}" /></summary>
public static class NumericExtensions
{
    public static float Percentile(this IEnumerable<float> xs, float percentile) => (float)Percentile(xs.Select(i => (double)i), percentile);

    /// <summary>
    /// The percentile is a fraction from 0 to 1, interpolated between neighbours. Example: [10, 20,
    /// 30, 40] at 0.5 gives index 1.5, so 20*0.5 + 30*0.5 = 25. An empty sequence throws on
    /// indexing.
    /// </summary>
    public static double Percentile(IEnumerable<double> seq, double percentile)
    {
        var ordered = seq.ToArray();
        Array.Sort(ordered);
        var realIndex = percentile * (ordered.Length - 1);
        var index = (int)realIndex;
        var frac = realIndex - index;

        // At the top end there is no next item, so the exact value is returned.
        if (index + 1 < ordered.Length)
        {
            return ordered[index] * (1 - frac) + ordered[index + 1] * frac;
        }

        return ordered[index];
    }

    public static float Median(this IEnumerable<float> xs) => (float)Median(xs.Select(i => (double)i));

    /// <summary>
    /// Averages the two middle values. Example: Count 4 gives mid 1.5, so indices 1 and 2. Count 5
    /// gives mid 2, and both indices are 2. An empty sequence throws.
    /// </summary>
    public static double Median(this IEnumerable<double> xs)
    {
        var ys = xs.OrderBy(x => x).ToList();
        var mid = (ys.Count - 1) / 2d;

        return (ys[(int)mid] + ys[(int)(mid + 0.5)]) / 2;
    }

    /// <summary>
    /// Allows for the syntax begin.To(end), as in: 1.To(3) == 3.From(1) == new RangeI(1,3)
    /// </summary>
    public static RangeI To(this int begin, int end) => new(begin, end);

    /// <summary>
    /// Allows for the syntax end.From(begin), as in: 3.From(1) == 1.To(3) == new RangeI(1,3)
    /// </summary>
    public static RangeI From(this int end, int begin) => new(begin, end);

    /// <summary>
    /// Generates <see cref="RangeI"/> objects for a readonly list of <b>sorted</b> collection of integers.
    /// </summary>
    /// <param name="values">Source collection of sorted integers</param>
    /// <param name="returnFalseIfCountLessThanOrEqualTo">Do not execute range analysis if <paramref name="values"/>.Count is less than or equal to this value (default = 25)</param>
    /// <param name="returnFalseIfUnrangedValueOverPercent">Do not execute range analysis if <paramref name="values"/> resolves to a fractional point of all values (default = 50%)</param>
    /// <returns>True to indicate <paramref name="ranges"/> has resolved</returns>
    public static bool TryGetRanges(this IReadOnlyList<int?> values, out IReadOnlyList<RangeI> ranges, int returnFalseIfCountLessThanOrEqualTo = 25, float returnFalseIfUnrangedValueOverPercent = 0.5f)
    {
        // Any null, or too few values, gives false without computing ranges.
        if (values.Any(v => !v.HasValue || values.Count <= returnFalseIfCountLessThanOrEqualTo))
        {
            ranges = [];
            return false;
        }

        return TryGetRanges(values.Cast<int>().ToList(), out ranges, returnFalseIfCountLessThanOrEqualTo, returnFalseIfUnrangedValueOverPercent);
    }

    public static bool TryGetRanges(this IReadOnlyList<int> values, out IReadOnlyList<RangeI> ranges, int returnFalseIfCountLessThanOrEqualTo = 25, float returnFalseIfUnrangedValueOverPercent = 0.5f)
    {
        if (values.Count <= returnFalseIfCountLessThanOrEqualTo)
        {
            ranges = [];
            return false;
        }

        ranges = ToRanges(values.Cast<int>().ToList());
        // Ranges stay filled even when false is returned. Example: 30 values forming 20 ranges at
        // 0.5 gives 20 > 15, so the result is false.
        if (ranges.Count > values.Count * returnFalseIfUnrangedValueOverPercent)
        {
            return false;
        }

        return true;
    }

    public static bool IsOrdered<T>(this IReadOnlyList<T> t)
        where T : IComparable
    {
        if (t.Count <= 1)
        {
            return true;
        }

        for (var i = 1; i < t.Count; i++)
        {
            if (t[i - 1].CompareTo(t[i]) > 0)
            {
                return false;
            }
        }

        return true;
    }

    public static string ToStringInvariant(this float f) => f.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this float f, string format) => f.ToString(format, CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this double d) => d.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this double d, string format) => d.ToString(format, CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this int i) => i.ToString(CultureInfo.InvariantCulture);

    public static string ToStringInvariant(this int i, string format) => i.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike %, the result lies in [0, mod) for a positive mod. Example: -1.Modulus(3) is 2.
    /// </summary>
    public static int Modulus(this int i, int mod) => (i % mod + mod) % mod;

    public static bool IsEven(this int i) => (i & 0x1) == 0;

    /// <summary>
    /// In two's complement the low bit is also 1 for negative odd numbers, so -3 counts as odd.
    /// </summary>
    public static bool IsOdd(this int i) => (i & 0x1) == 1;

    /// <summary>
    /// Inclusive at both ends. When min &gt; max the result is always false.
    /// </summary>
    public static bool IsBetween(this int i, int min, int max) => min <= max && i >= min && i <= max;

    /// <summary>
    /// E.g. 3.Of(4) is three quarters.
    /// </summary>
    public static FractionI Of(this int numerator, int denominator) => new(numerator, denominator);

    public static int Constrain(this int d, int min, int max)
    {
        if (d < min)
        {
            return min;
        }

        return d > max ? max : d;
    }

    /// <summary>
    /// Add a number to a value, constraining within the the max <see cref="int"/> value rather than overflowing
    /// </summary>
    /// <param name="d">Value to add to</param>
    /// <param name="add">Value to add</param>
    public static int ConstrainedAdd(this int d, int add, int min = int.MinValue, int max = int.MaxValue)
    {
        // Compares against max - add so that d + add is never computed when it would pass max.
        // Example: d = int.MaxValue - 1 with add 5 returns max.
        if ((add > 0) && ((max - add) < d))
        {
            return max;
        }

        if ((add < 0) && ((min - add) > d))
        {
            return min;
        }

        return d + add;
    }

    /// <summary>
    /// Count the number of digits in <paramref name="i"/>
    /// </summary>
    public static int CountDigits(this int i)
    {
        var count = 0;
        i = Math.Abs(i);
        // A do-while, so 0 counts as one digit.
        do
        {
            count++;
        }
        while ((i /= 10) >= 1);

        return count;
    }

    /// <summary>
    /// Input is sorted and de-duplicated first, so order and repeats do not matter. Example: [5, 1,
    /// 2, 3, 7, 8, 2] gives 1-3, 5-5, 7-8.
    /// </summary>
    public static IReadOnlyList<RangeI> ToRanges(this IReadOnlyList<int> ints)
    {
        if (ints.Count == 0)
        {
            return [];
        }

        var sorted = ints.OrderBy(i => i).Distinct().ToArray();
        var start = sorted[0]; // keep track of the value the range starts at
        if (sorted.Length == 1)
        {
            return new[] { new RangeI(start, start) };
        }

        var ranges = new List<RangeI>();
        for (var i = 0; i < sorted.Length; i++)
        {
            // Clamped so the last element compares against itself.
            var next = sorted[Math.Min(i + 1, sorted.Length - 1)];
            // A gap larger than 1, or the last element, closes the current range.
            if ((sorted[i] + 1) < next || i == (sorted.Length - 1))
            {   // current value is not the next expected value
                ranges.Add(new RangeI(start, sorted[i]));
                start = next; // this begins a potential new range
            }
        }

        return ranges;
    }

    public static bool IsNanOrInfinity(this float s) => float.IsNaN(s) || float.IsInfinity(s);

    public static bool IsBetween(this float i, float val1, float val2) => IsBetween(i, val1, val2, Tolerance.DefaultOffset);

    public static bool IsBetween(this float i, float val1, float val2, Tolerance tolerance)
    {
        // The bounds may be given in either order.
        var (a, b) = (Math.Min(val1, val2), Math.Max(val1, val2));
        return a.IsLessThanOrEquivalent(i, tolerance) && i.IsLessThanOrEquivalent(b, tolerance);
    }

    public static float Constrain(this float d, float min, float max)
    {
        if (d < min)
        {
            return min;
        }

        return d > max ? max : d;
    }

    public static double Constrain(this double d, double min, double max)
    {
        if (d < min)
        {
            return min;
        }

        return d > max ? max : d;
    }

    public static float ConstrainNonNegative(this float d, float max = float.MaxValue) => d.Constrain(0, max);

    public static double ConstrainNonNegative(this double d, double max = double.MaxValue) => d.Constrain(0, max);

    public static float Product(this IEnumerable<float> values)
    {
        var result = 1f;
        foreach (var value in values)
        {
            result *= value;
        }

        return result;
    }

    /// <summary>
    /// Rounds half away from zero (2.5 gives 3, -2.5 gives -3), because the cast truncates toward
    /// zero.
    /// </summary>
    public static long ToInt64(this float d) => (long)(d < 0 ? d - 0.5f : d + 0.5f);

    public static int ToInt32(this float d) => (int)(d < 0 ? d - 0.5f : d + 0.5f);

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5f gives 2. This differs from ToInt32.
    /// </summary>
    public static float Round(this float d, int digits = 0) => (float)Math.Round(d, digits);

    public static float Floor(this float d) => (float)Math.Floor(d);

    public static float Ceiling(this float d) => (float)Math.Ceiling(d);
}
