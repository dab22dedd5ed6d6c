using System;
using System.Collections.Generic;

namespace OblaRo.Comparers;

/// <summary>
///     Performs a comparison on two string values using an ordinal comparison that ignores case.
/// </summary>
public class StringOrdinalIgnoreCaseComparer : IComparer<string>, IEqualityComparer<string>
{
    /// <summary>
    ///     Default instance of <see cref="StringOrdinalIgnoreCaseComparer"/>.
    /// </summary>
    public static StringOrdinalIgnoreCaseComparer Default { get; } = new StringOrdinalIgnoreCaseComparer();

    public int Compare(string x, string y)
    {
        // A null value sorts before any non-null string.
        return StringComparer.OrdinalIgnoreCase.Compare(x, y);
    }

    public bool Equals(string x, string y)
    {
        return Compare(x, y) == 0;
    }

    /// <summary>
    /// Null hashes to -1; all other values hash by their text under an ordinal ignore-case comparison.
    /// </summary>
    public int GetHashCode(string obj)
    {
        return obj == null ? -1 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
    }
}
