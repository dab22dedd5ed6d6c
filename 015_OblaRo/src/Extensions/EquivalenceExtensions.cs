/*
 * Decides whether values are equivalent within a Tolerance rather than exactly equal, for floats,
 * doubles, ints, time spans, versions, IEquivalence implementers and sequences of them. Most
 * overloads without a tolerance pass Tolerance.DefaultOffset on, and nullable overloads unwrap to
 * the non-nullable ones. The numeric paths therefore end in Tolerance.AreWithinTolerance, while
 * time spans end in a millisecond difference check. TryCheckEquivalence is the generic dispatcher:
 * the collection searches and the IReadOnlyArray sequence checks call it for each element, so an
 * element type it cannot handle makes those checks fail unless plain equality holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo.Extensions
{
    public static partial class EquivalenceExtensions
    {
        /// <summary>
        /// Returns the position of the first element that is equal by the default comparer or
        /// judged equivalent by TryCheckEquivalence, or -1 when none is. The sequence is enumerated
        /// only up to that match. Exact equality is tried first, so elements of a type
        /// TryCheckEquivalence rejects can still be found when they are equal.
        /// </summary>
        public static int IndexOfEquivalent<T>(this IEnumerable<T> l, T item)
        {
            int index = 0;
            var equalityComparer = EqualityComparer<T>.Default;
            foreach (T i in l)
            {
                if (equalityComparer.Equals(i, item) || (i.TryCheckEquivalence(item, out var isEquivalent) && isEquivalent))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Same search as above, with the given tolerance passed to every equivalence check.
        /// </summary>
        public static int IndexOfEquivalent<T>(this IEnumerable<T> l, T item, Tolerance tolerance)
        {
            int index = 0;
            var equalityComparer = EqualityComparer<T>.Default;
            foreach (T i in l)
            {
                if (equalityComparer.Equals(i, item) || (i.TryCheckEquivalence(item, tolerance, out var isEquivalent) && isEquivalent))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        public static bool ContainsEquivalent<T>(this IEnumerable<T> l, T item)
            => l.IndexOfEquivalent(item) >= 0;

        public static bool ContainsEquivalent<T>(this ICollection<T> l, T item, Tolerance tolerance)
            => l.IndexOfEquivalent(item, tolerance) >= 0;

        /// <summary>
        /// Keeps the first element of each group of equivalents, in input order, by comparing each
        /// new item against all kept items, so the cost grows quadratically. A kept null element
        /// never matches later items, because d?.IsEquivalent yields null and only true counts.
        /// Example: [a, b, a'] with a' equivalent to a gives [a, b].
        /// </summary>
        public static OblaRo.Collections.IReadOnlyArray<T> DistinctByEquivalence<T>(this IEnumerable<T> items) where T : IEquivalence
        {
            var list = new List<T>();
            foreach (var i in items)
            {
                if (!list.Any(d => d?.IsEquivalent(i) == true))
                {
                    list.Add(i);
                }
            }
            return list.AsReadOnlyArray();
        }

        public static bool TryCheckEquivalence<T, U>(this T t, U other, out bool isEquivalent)
        {
            return TryCheckEquivalence(t, other, Tolerance.DefaultOffset, out isEquivalent);
        }

        /// <summary>
        /// Returns false when <paramref name="t"/> cannot judge equivalence with
        /// <paramref name="other"/>: it is null, or neither an <see cref="IEquivalence"/> nor a
        /// number or time span of the same type as other. isEquivalent is then false.
        /// </summary>
        public static bool TryCheckEquivalence<T, U>(this T t, U other, Tolerance tolerance, out bool isEquivalent)
        {
            // The IEquivalence case comes first, so such a type applies its own rule to an other
            // of any type. The numeric cases need other to hold the same type, so a float compared
            // with the double 1.0 falls to default and returns false. A null t also reaches
            // default.
            switch (t)
            {
                case IEquivalence e:
                    isEquivalent = e.IsEquivalent(other, tolerance);
                    return true;
                case float f when other is float o:
                    isEquivalent = f.IsEquivalent(o, tolerance);
                    return true;
                case double d when other is double o:
                    isEquivalent = d.IsEquivalent(o, tolerance);
                    return true;
                case int i when other is int o:
                    isEquivalent = i.IsEquivalent(o, tolerance);
                    return true;
                case TimeSpan s when other is TimeSpan o:
                    isEquivalent = s.IsEquivalent(o, tolerance);
                    return true;
                default:
                    isEquivalent = false;
                    return false;
            }
        }

        public static bool TryCheckSequenceEquivalence<T>(this OblaRo.Collections.IReadOnlyArray<T> t, object other, out bool isEquivalent)
        {
            return TryCheckSequenceEquivalence(t, other, Tolerance.DefaultOffset, false, out isEquivalent);
        }

        public static bool TryCheckSequenceEquivalence<T>(this OblaRo.Collections.IReadOnlyArray<T> t, object other, bool allowDifferentOrder, out bool isEquivalent)
        {
            return TryCheckSequenceEquivalence(t, other, Tolerance.DefaultOffset, allowDifferentOrder, out isEquivalent);
        }

        public static bool TryCheckSequenceEquivalence<T>(this OblaRo.Collections.IReadOnlyArray<T> t, object other, Tolerance tolerance, out bool isEquivalent)
        {
            return TryCheckSequenceEquivalence(t, other, tolerance, false, out isEquivalent);
        }

        public static bool TryCheckSequenceEquivalence<T>(this OblaRo.Collections.IReadOnlyArray<T> t, object other, Tolerance tolerance, bool allowDifferentOrder, out bool isEquivalent)
        {
            // Every false return leaves isEquivalent false, and both true returns set it true, so
            // the return value and isEquivalent always agree. Unlike TryCheckEquivalence, false
            // here also means the sequences differ.
            isEquivalent = false;
            if (t == null || other == null)
            {
                return false;
            }

            // other must be usable as an IReadOnlyArray<T>; one with an unrelated element type
            // returns false even if its values match.
            if (!(other is OblaRo.Collections.IReadOnlyArray<T> otherArray))
            {
                return false;
            }

            if (t.Count != otherArray.Count)
            {
                return false;
            }

            // Unordered mode asks that each element of other has as many equivalents in t as in
            // other, so [a, a, b] and [a, b, b] do not pass.
            if (allowDifferentOrder)
            {
                foreach (var o in otherArray)
                {
                    // For each element of other, both whole arrays are counted again, so this
                    // check is quadratic in length.
                    if (t.Count(i => i.TryCheckEquivalence(o, tolerance, out var _isEquivalent) && _isEquivalent) != otherArray.Count(j => j.TryCheckEquivalence(o, tolerance, out var _isEquivalent) && _isEquivalent))
                    {
                        return false;
                    }
                }
                // isEquivalent is set to true on success here and on the ordered path.
                isEquivalent = true;
                return true;
            }
            else
            {
                // Pairs elements by index and fails on the first pair that is not equivalent or
                // cannot be judged, such as an element type TryCheckEquivalence has no case for.
                for (int _i = 0; _i < t.Count; _i++)
                {
                    if (!t[_i].TryCheckEquivalence(otherArray[_i], tolerance, out var _isEquivalent) || !_isEquivalent)
                    {
                        return false;
                    }
                }
            }
            isEquivalent = true;
            return true;
        }

        public static bool IsSequenceEquivalent(this IReadOnlyList<float> t, IReadOnlyList<float> other, bool allowDifferentOrder = false)
        {
            return t.IsSequenceEquivalent(other, Tolerance.DefaultOffset, allowDifferentOrder);
        }

        public static bool IsSequenceEquivalent<T>(this IReadOnlyList<T> t, IReadOnlyList<T> other, bool allowDifferentOrder = false) where T : IEquivalence
        {
            return t.IsSequenceEquivalent(other, Tolerance.DefaultOffset, allowDifferentOrder);
        }

        /// <summary>
        /// Null lists or different counts give false; two empty lists give true, since neither loop
        /// runs.
        /// </summary>
        public static bool IsSequenceEquivalent(this IReadOnlyList<float> t, IReadOnlyList<float> other, Tolerance tolerance, bool allowDifferentOrder = false)
        {
            if(t == null || other == null || t?.Count != other?.Count)
            {
                return false;
            }

            if (allowDifferentOrder)
            {
                // Each element must have as many equivalents in both lists, so [1, 1, 2] and
                // [1, 2, 2] do not pass.
                foreach (var o in other)
                {
                    if (t.Count(i => i.IsEquivalent(o, tolerance)) != other.Count(j => j.IsEquivalent(o, tolerance)))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int _i = 0; _i < t.Count; _i++)
                {
                    if (t[_i].IsEquivalent(other[_i], tolerance) != true)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Follows the same steps as the float overload, but each comparison uses the element's own
        /// IsEquivalent with the tolerance.
        /// </summary>
        public static bool IsSequenceEquivalent<T>(this IReadOnlyList<T> t, IReadOnlyList<T> other, Tolerance tolerance, bool allowDifferentOrder = false) where T : IEquivalence
        {
            if (t == null || other == null)
            {
                return false;
            }

            if (t.Count != other.Count)
            {
                return false;
            }

            if (allowDifferentOrder)
            {
                foreach (var o in other)
                {
                    // Same counted matching as the float overload.
                    if (t.Count(i => i.IsEquivalent(o, tolerance)) != other.Count(j => j.IsEquivalent(o, tolerance)))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int _i = 0; _i < t.Count; _i++)
                {
                    if (t[_i].IsEquivalent(other[_i], tolerance) != true)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A null s equals only a null other, so two nulls are equivalent. Otherwise the check goes
        /// through the TimeSpan overloads below with their 4 ms default.
        /// </summary>
        public static bool IsEquivalent(this TimeSpan? s, TimeSpan? other)
        {
            return (!(s is TimeSpan _s)) ? (s==other) : _s.IsEquivalent(other);
        }
        /// <summary>
        /// Unlike the overload above, a null s gives false here even when other is also null; a
        /// null other also gives false.
        /// </summary>
        public static bool IsEquivalent(this TimeSpan? s, TimeSpan? other, int millisecondsTolerance)
        {
            return s?.IsEquivalent(other, millisecondsTolerance) ?? false;
        }

        /// <summary>
        /// A null other gives false. Otherwise the call lands on the two-TimeSpan overload with the
        /// operands swapped, which leaves the result unchanged because that overload compares an
        /// absolute difference.
        /// </summary>
        public static bool IsEquivalent(this TimeSpan s, TimeSpan? other)
        {
            return (other is TimeSpan _other) ? other.Value.IsEquivalent(s) : false;
        }
        public static bool IsEquivalent(this TimeSpan s, TimeSpan? other, int millisecondsTolerance)
        {
            return other?.IsEquivalent(s, millisecondsTolerance) ?? false;
        }

        /// <summary>
        /// The default tolerance is 4 ms and inclusive: 10 ms against 14 ms is equivalent, against
        /// 15 ms it is not.
        /// </summary>
        public static bool IsEquivalent(this TimeSpan s, TimeSpan other) => IsEquivalent(s, other, 4);
        public static bool IsEquivalent(this TimeSpan s, TimeSpan other, int millisecondsTolerance)
        {
            // TotalMilliseconds keeps fractions, so 1.5 ms and 5.4 ms differ by 3.9 and pass a 4
            // ms tolerance.
            return Math.Abs(s.TotalMilliseconds - other.TotalMilliseconds) <= millisecondsTolerance;
        }
        public static bool IsEquivalent(this TimeSpan s, TimeSpan other, Tolerance tolerance)
        {
            int tolerance_in_ms = -1;
            // Offset mode reads Value as milliseconds; PercentDifference and any other mode scale
            // Value by the larger of the two durations.
            switch (tolerance.Mode)
            {
                case ToleranceMode.Offset:
                    tolerance_in_ms = tolerance.Value.ToInt32();
                    break;
                case ToleranceMode.PercentDifference:
                default:
                    // Example: a Value of 0.1 with 200 ms and 180 ms gives (int)(0.1 × 200) = 20
                    // ms, so the 20 ms difference passes. The cast truncates, so 0.1 × 35 ms gives
                    // 3 ms, not 3.5.
                    tolerance_in_ms = (int)(tolerance.Value * Math.Max(s.TotalMilliseconds, other.TotalMilliseconds));
                    break;
            }

            return s.IsEquivalent(other, tolerance_in_ms);
        }

        /// <summary>
        /// Ordered only: lengths must match, then each pair is compared by index with the given
        /// tolerance.
        /// </summary>
        public static bool IsSequenceEquivalent(this float[] s, float[] other, Tolerance tolerance)
        {
            if (s.Length != other.Length) { return false; }
            for (int _i = 0; _i < s.Length; _i++)
            {
                if (!s[_i].IsEquivalent(other[_i], tolerance))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsSequenceEquivalent(this float[] s, float[] other) => s.IsSequenceEquivalent(other, Tolerance.DefaultOffset);

        /// <summary>
        /// A null s gives false even when other is null, so unlike the nullable TimeSpan overload
        /// two null floats are not equivalent. A value s with a null other also gives false. With
        /// both present, the call reaches the two-float overload as (other, s), with the operands
        /// swapped.
        /// </summary>
        public static bool IsEquivalent(this float? s, float? other)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this float? s, float? other, Tolerance tolerance)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, tolerance) : false;
        }

        public static bool IsEquivalent(this float s, float? other)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this float s, float? other, Tolerance tolerance)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, tolerance) : false;
        }

        public static bool IsEquivalent(this float s, float other) => IsEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsEquivalent(this float s, float other, Tolerance tolerance)
        {
            return tolerance.AreWithinTolerance(s, other);
        }

        public static bool IsEquivalentToZero(this float s) => IsEquivalentToZero(s, Tolerance.DefaultOffset);
        public static bool IsEquivalentToZero(this float s, Tolerance tolerance) => IsEquivalent(s, 0f, tolerance);

        public static bool IsLessThanAndNotEquivalent(this float s, float other) => IsLessThanAndNotEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsLessThanOrEquivalent(this float s, float other) => IsLessThanOrEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsGreaterThanAndNotEquivalent(this float s, float other) => IsGreaterThanAndNotEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsGreaterThanOrEquivalent(this float s, float other) => IsGreaterThanOrEquivalent(s, other, Tolerance.DefaultOffset);

        /// <summary>
        /// The strict comparisons also require being outside tolerance, and the inclusive ones
        /// accept values inside tolerance on the wrong side. If the tolerance accepts a 0.001
        /// difference, 1.001.IsLessThanOrEquivalent(1.0) is true and
        /// 0.999.IsLessThanAndNotEquivalent(1.0) is false.
        /// </summary>
        public static bool IsLessThanAndNotEquivalent(this float s, float other, Tolerance tolerance)
            => (s < other) && !s.IsEquivalent(other, tolerance);
        public static bool IsLessThanOrEquivalent(this float s, float other, Tolerance tolerance)
            => (s <= other) || s.IsEquivalent(other, tolerance);
        public static bool IsGreaterThanAndNotEquivalent(this float s, float other, Tolerance tolerance)
            => (s > other) && !s.IsEquivalent(other, tolerance);
        public static bool IsGreaterThanOrEquivalent(this float s, float other, Tolerance tolerance)
            => (s >= other) || s.IsEquivalent(other, tolerance);

        /// <summary>
        /// Null handling matches the float? overloads: any null operand gives false.
        /// </summary>
        public static bool IsEquivalent(this double? s, double? other)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this double? s, double? other, Tolerance tolerance)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, tolerance) : false;
        }

        public static bool IsEquivalent(this double s, double? other)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this double s, double? other, Tolerance tolerance)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, tolerance) : false;
        }

        public static bool IsEquivalent(this double s, double other) => IsEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsEquivalent(this double s, double other, Tolerance tolerance)
        {
            return tolerance.AreWithinTolerance(s, other);
        }

        public static bool IsEquivalent(this int? s, int? other)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this int? s, int? other, Tolerance tolerance)
        {
            return s.HasValue ? s.Value.IsEquivalent(other, tolerance) : false;
        }
        public static bool IsEquivalent(this int s, int? other)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, Tolerance.DefaultOffset) : false;
        }
        public static bool IsEquivalent(this int s, int? other, Tolerance tolerance)
        {
            return other.HasValue ? other.Value.IsEquivalent(s, tolerance) : false;
        }

        public static bool IsEquivalent(this int s, int other) => IsEquivalent(s, other, Tolerance.DefaultOffset);
        public static bool IsEquivalent(this int s, int other, Tolerance tolerance)
        {
            // Both ints become floats first, so values beyond 2^24 lose precision: 16777216 and
            // 16777217 both become 16777216f and reach AreWithinTolerance as the same value.
            return tolerance.AreWithinTolerance((float)s, (float)other);
        }

        /// <summary>
        /// System.Version reports undefined components as -1, and they are read as 0 here, so 1.2
        /// is equivalent to 1.2.0.0. All four components must then match exactly, with no
        /// tolerance.
        /// </summary>
        public static bool IsEquivalent(this Version s, Version other)
        {
            int major1 = s.Major < 0 ? 0 : s.Major;
            int major2 = other.Major < 0 ? 0 : other.Major;
            int minor1 = s.Minor < 0 ? 0 : s.Minor;
            int minor2 = other.Minor < 0 ? 0 : other.Minor;
            int build1 = s.Build < 0 ? 0 : s.Build;
            int build2 = other.Build < 0 ? 0 : other.Build;
            int revision1 = s.Revision < 0 ? 0 : s.Revision;
            int revision2 = other.Revision < 0 ? 0 : other.Revision;

            return (major1 == major2) && (minor1 == minor2) && (build1 == build2) && (revision1 == revision2);
        }
    }
}
