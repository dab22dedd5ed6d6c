/*
 * Rounds a Humanizer ByteSize to the nearest whole byte count, so 10.5 bytes becomes 11.
 */
using Humanizer;

namespace OblaRo.Extensions;

public static class ByteSizeExtensions {
    public static long ToLongBytes(this ByteSize s) => (long) (s.Bytes + 0.5);
}
