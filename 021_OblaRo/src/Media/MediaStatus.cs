/*
 * Bit-flag media states that can be combined, and because Unknown is zero, HasFlag(Unknown) is
 * true for any value.
 */
using System;

namespace OblaRo.Media
{
    [Flags]
    public enum MediaStatus
    {
        Unknown = 0,
        NotLoaded = 1,
        Loaded = 2,
        Loading = 4,
        Missing = 8,
        Unloading = 16,
        Reloading = 32,
        Enhancing = 64,
        Error = 128
    }
}
