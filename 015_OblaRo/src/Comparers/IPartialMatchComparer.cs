using System.Collections;

namespace OblaRo.Comparers;

/// <summary>
///   Compare strings and values while ignore certain kinds of partial matches.
/// </summary>
/// <typeparam name="T">Type of value to compare.</typeparam>
public interface IPartialMatchComparer<in T> : IComparer<T>
{
    /// <summary>
    ///   How to ignore partial matches.
    /// </summary>
    PartialMatchCriteria PartialMatchCriteria { get; }
}

/// <summary>
///   Defines how to ignore partial matches.
/// </summary>
[Flags]
public enum PartialMatchCriteria
{
    /// <summary>
    ///   Indicates that no partial matching is allowed.
    /// </summary>
    Exact = 0,

    /// <summary>
    ///   Indicates that case sensitivity will be ignored.
    /// </summary>
    IgnoreCase = 1,

    /// <summary>
    ///   Indicates that punctuation will be ignored.
    /// </summary>
    IgnorePunctuation = 4 | 8,

    /// <summary>
    ///   Indicates that partial match occurs when one sequence contains another,
    ///   as determined in special order.
    /// </summary>
    XContainsY = 1 << 4,

    /// <summary>
    ///   Indicates that partial match occurs when one sequence contains another,
    ///   as determined in special order.
    /// </summary>
    YContainsX = 1 << 5,

    /// <summary>
    ///   Indicates that partial match occurs when one sequence contains another,
    ///   as determined in special order.
    /// </summary>
    EitherContainsOther = XContainsY | YContainsX,

    /// <summary>
    ///   Indicates that partial match occurs when one sequence begins with another,
    ///   as determined in special order.
    /// </summary>
    XBeginsWithY = 1 << 6,

    /// <summary>
    ///   Indicates that partial match occurs when one sequence begins with another,
    ///   as determined in special order.
    /// </summary>
    YBeginsWithX = 1 << 7,

    /// <summary>
    /// Covers the containment and prefix flags but not IgnoreCase or IgnorePunctuation, so masking
    /// with it separates how a match may be partial from how text is normalized. IgnorePunctuation
    /// takes two bits (4 | 8) and bit 2 is unused, so a test for punctuation must check both bits,
    /// as in (criteria &amp; IgnorePunctuation) == IgnorePunctuation, not just one of them.
    /// </summary>
    PartialMatchMask = EitherContainsOther | XBeginsWithY | YBeginsWithX
}
