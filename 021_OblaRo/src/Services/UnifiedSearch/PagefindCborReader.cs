/*
 * Decodes a CBOR byte buffer into plain .NET objects: integers as long, byte strings as byte
 * arrays, text as string, arrays as List<object?>, maps as string-keyed dictionaries, and simple
 * values as bool, null, long or floating point. Read consumes one item at the shared cursor and
 * recurses for arrays, maps and tags, and every helper advances that same cursor. Only
 * definite-length items are decoded.
 */
namespace OblaRo.Services.UnifiedSearch;

internal ref struct PagefindCborReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private int _pos;

    public object? Read()
    {
        // Each nested array, map or tag recurses, so deep input is rejected here before it can
        // overflow the stack.
        if (!System.Runtime.CompilerServices.RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new InvalidDataException("CBOR data is nested too deeply.");

        var initial = Next();
        // The top three bits pick the major type and the low five the argument; for example, 0x83
        // gives major 4 (array) with info 3, so three items follow.
        int major = initial >> 5;
        int info = initial & 0x1f;

        switch (major)
        {
            case 0:
                return checked((long)ReadArgument(info));
            case 1:
                // Negative integers are stored as -1 minus n, so argument 0 decodes to -1 and 9 to
                // -10; checked throws for arguments above long.MaxValue.
                return -1L - checked((long)ReadArgument(info));
            case 2:
                {
                    int length = checked((int)ReadArgument(info));
                    return Slice(length).ToArray();
                }
            case 3:
                {
                    int length = checked((int)ReadArgument(info));
                    return System.Text.Encoding.UTF8.GetString(Slice(length));
                }
            case 4:
                {
                    int count = checked((int)ReadArgument(info));
                    // Every item takes at least one byte, so an oversized count is rejected before
                    // the list is preallocated.
                    EnsureRemaining(count);
                    var items = new List<object?>(count);
                    for (int i = 0; i < count; i++)
                        items.Add(Read());
                    return items;
                }
            case 5:
                {
                    int count = checked((int)ReadArgument(info));
                    // Each entry needs at least one key byte and one value byte.
                    EnsureRemaining(2L * count);
                    var items = new Dictionary<string, object?>(count, StringComparer.Ordinal);
                    for (int i = 0; i < count; i++)
                    {
                        // Non-string keys are stored as their ToString text, a null key becomes
                        // empty, and a repeated key keeps its last value.
                        string key = Read()?.ToString() ?? "";
                        items[key] = Read();
                    }
                    return items;
                }
            case 6:
                // The tag number is discarded and the tagged item is returned unchanged.
                ReadArgument(info);
                return Read();
            case 7:
                // Values below 20 return their number, 24 reads a one-byte value, and 25 to 27
                // decode big-endian half, single and double floats.
                return info switch
                {
                    20 => false,
                    21 => true,
                    22 or 23 => null,
                    < 24 => (long)info,
                    25 => (double)BitConverter.UInt16BitsToHalf(ReadUInt16()),
                    26 => BitConverter.UInt32BitsToSingle(ReadUInt32()),
                    27 => BitConverter.UInt64BitsToDouble(ReadUInt64()),
                    24 => (long)Next(),
                    _ => throw new InvalidDataException($"Unsupported CBOR simple value {info}.")
                };
            default:
                throw new InvalidDataException($"Unsupported CBOR major type {major}.");
        }
    }

    private ulong ReadArgument(int info)
    {
        return info switch
        {
            < 24 => (ulong)info,
            24 => Next(),
            25 => ReadUInt16(),
            26 => ReadUInt32(),
            27 => ReadUInt64(),
            _ => throw new InvalidDataException("Indefinite-length CBOR items are not supported.")
        };
    }

    private byte Next()
    {
        if (_pos >= _data.Length)
            throw new InvalidDataException("Truncated CBOR data.");
        return _data[_pos++];
    }

    private ReadOnlySpan<byte> Slice(int length)
    {
        // Comparing against the remaining bytes keeps _pos plus length from overflowing.
        if (length < 0 || length > _data.Length - _pos)
            throw new InvalidDataException("Truncated CBOR data.");
        var slice = _data.Slice(_pos, length);
        _pos += length;
        return slice;
    }

    private void EnsureRemaining(long minimumBytes)
    {
        if (minimumBytes > _data.Length - _pos)
            throw new InvalidDataException("Truncated CBOR data.");
    }

    /// <summary>
    /// C# evaluates operands left to right, so the first byte read becomes the high byte
    /// (big-endian).
    /// </summary>
    private ushort ReadUInt16() => (ushort)((Next() << 8) | Next());

    private uint ReadUInt32() => ((uint)Next() << 24) | ((uint)Next() << 16) | ((uint)Next() << 8) | Next();

    private ulong ReadUInt64() => ((ulong)ReadUInt32() << 32) | ReadUInt32();
}
