/*
 * Bit flags choosing what to prefetch, and the last two members are unions, 0b110 of both siblings
 * and 0b111 also adding Self.
 */
using System;

namespace OblaRo.Media
{
    [Flags]
    public enum PrefetchMode
    {
        None = 0,
        Self = 0b001,
        NextSibling = 0b010,
        PreviousSibling = 0b100,
        NextPreviousSiblings = 0b110,
        NextPreviousSelf = 0b111,
    }
}
