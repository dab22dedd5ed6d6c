using System.Buffers.Binary;
using System.IO;
using System.Text;
using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Reads and writes chunks of PNG files: after the 8-byte signature, each chunk is its data length
/// (big-endian), a four-letter type, the data and a CRC-32 over type and data.
/// </summary>
internal static class PngChunkCodec
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The PNG with a chunk of <paramref name="type"/> added just before its IEND chunk.</summary>
    public static byte[] Insert(byte[] png, string type, byte[] data)
    {
        var end = Chunks(png).FirstOrDefault(c => c.Type == "IEND");
        if (end.Type is null)
            throw new InvalidDataException("The PNG has no IEND chunk.");

        using var output = new MemoryStream(png.Length + data.Length + 12);
        output.Write(png, 0, end.Offset);
        WriteChunk(output, type, data);
        output.Write(png, end.Offset, png.Length - end.Offset);
        return output.ToArray();
    }

    /// <summary>The PNG without any chunk of <paramref name="type"/>.</summary>
    public static byte[] Remove(byte[] png, string type)
    {
        using var output = new MemoryStream(png.Length);
        output.Write(Signature);
        foreach (var chunk in Chunks(png))
        {
            if (chunk.Type != type)
                output.Write(png, chunk.Offset, chunk.Length + 12);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Reads the first chunk of <paramref name="type"/> from a PNG file, with the image size its
    /// IHDR chunk states; false when the file is no PNG or has no such chunk.
    /// </summary>
    public static bool TryReadChunk(string path, string type, out byte[] data, out SizeI size)
    {
        data = null;
        size = default;
        var png = File.ReadAllBytes(path);
        if (png.Length < Signature.Length || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
            return false;

        foreach (var chunk in Chunks(png))
        {
            var body = png.AsSpan(chunk.Offset + 8, chunk.Length);
            if (chunk.Type == "IHDR" && body.Length >= 8)
                size = new SizeI(BinaryPrimitives.ReadInt32BigEndian(body), BinaryPrimitives.ReadInt32BigEndian(body[4..]));
            else if (chunk.Type == type && data is null)
                data = body.ToArray();
        }

        return data is not null;
    }

    /// <summary>Offset, data length and type of each whole chunk after the signature.</summary>
    private static IEnumerable<(int Offset, int Length, string Type)> Chunks(byte[] png)
    {
        var offset = Signature.Length;
        while (offset + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            if (length < 0 || offset + 12 + length > png.Length)
                yield break;

            yield return (offset, length, Encoding.ASCII.GetString(png, offset + 4, 4));
            offset += length + 12;
        }
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Begin(), typeBytes), data)));
        output.Write(word);
    }

    /// <summary>The CRC-32 PNG uses (polynomial 0xEDB88320), fed in pieces.</summary>
    internal static class Crc32
    {
        private static readonly uint[] s_table = BuildTable();

        public static uint Begin() => 0xFFFFFFFFu;

        public static uint Update(uint crc, ReadOnlySpan<byte> bytes)
        {
            foreach (var b in bytes)
                crc = s_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public static uint Finish(uint crc) => crc ^ 0xFFFFFFFFu;

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }

            return table;
        }
    }
}
