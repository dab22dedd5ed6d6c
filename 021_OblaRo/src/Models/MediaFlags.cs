namespace OblaRo.Models;

/// <summary>
/// Values of the Flags column of L1Media that queries exclude as a whole: the bits of
/// <see cref="L1Flags"/> and the states a record is kept in without being shown.
/// </summary>
[Flags]
public enum MediaFlags
{
    None = 0,

    /// <summary>As <see cref="L1Flags.IsHidden"/>.</summary>
    IsHidden = L1Flags.IsHidden,

    /// <summary>A record left behind by an unfinished operation; never listed or searched.</summary>
    Ghost = 1 << 1,

    /// <summary>A record made for development use only; not listed in scripts.</summary>
    DevelopmentOnly = 1 << 2,

    /// <summary>As <see cref="L1Flags.IsFileShared"/>.</summary>
    IsFileShared = L1Flags.IsFileShared,
}
