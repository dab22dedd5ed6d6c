/*
 * Holds an equirectangular HDR map as linear RGB floats and builds it three ways: FromPixels
 * checks a given buffer, Synthesize evaluates a colour for each texel-centre direction, and Decode
 * reads a Radiance RGBE stream. Decode reads the header and resolution line with ReadLine, then
 * one scanline at a time through ReadScanline, which handles both flat and run-length encoded
 * rows, and turns each RGBE quadruple into floats. Downsample averages blocks into a smaller map,
 * Texel reads one texel, and Sample blends four texels bilinearly, wrapping across the horizontal
 * seam and clamping at the top and bottom rows.
 */
using System.IO;
using System.Numerics;
using System.Text;

namespace OblaRo.Media;

/// <summary>
/// An equirectangular high-dynamic-range map: linear RGB floats, three a texel, rows top to bottom.
/// Read from Radiance (.hdr) files, or synthesized from a colour per direction.
/// </summary>
public sealed class RadianceHdrImage
{
    private RadianceHdrImage(int width, int height, float[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>R, G, B of each texel, row after row.</summary>
    public float[] Pixels { get; }

    public static RadianceHdrImage FromPixels(int width, int height, float[] pixels)
    {
        // The buffer must hold exactly three floats per texel: a 4 by 2 map needs 24.
        if (width <= 0 || height <= 0 || pixels.Length != width * height * 3)
            throw new ArgumentException("The pixels do not match the size.", nameof(pixels));

        return new RadianceHdrImage(width, height, pixels);
    }

    /// <summary>A map whose texels take the colour <paramref name="color"/> gives their direction.</summary>
    public static RadianceHdrImage Synthesize(int width, int height, Func<Vector3, Vector3> color)
    {
        var pixels = new float[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Texels are sampled at their centres: in a map 4 wide, column 0 uses u = 0.125.
                var c = color(EnvironmentCubemap.FromEquirectangular((x + 0.5f) / width, (y + 0.5f) / height));
                // Texel (x, y) starts at ((y * width) + x) * 3; texel (1, 2) in a map 4 wide
                // starts at 27.
                var i = ((y * width) + x) * 3;
                pixels[i] = c.X;
                pixels[i + 1] = c.Y;
                pixels[i + 2] = c.Z;
            }
        }

        return new RadianceHdrImage(width, height, pixels);
    }

    /// <summary>
    /// Reads a Radiance RGBE file: the text header, the "-Y height +X width" resolution line, then
    /// flat or run-length encoded scanlines.
    /// </summary>
    public static RadianceHdrImage Decode(Stream stream)
    {
        // The first line must begin with "#?".
        var header = ReadLine(stream);
        if (!header.StartsWith("#?", StringComparison.Ordinal))
            throw new InvalidDataException("Not a Radiance HDR file.");

        string line;
        // Header lines run until an empty line; only a FORMAT line is checked, and any other line
        // is ignored.
        while ((line = ReadLine(stream)).Length > 0)
        {
            if (line.StartsWith("FORMAT=", StringComparison.Ordinal) && line != "FORMAT=32-bit_rle_rgbe")
                throw new InvalidDataException($"Unsupported Radiance format '{line}'.");
        }

        // Only the top-to-bottom, left-to-right orientation is accepted: "-Y 512 +X 1024" gives
        // height 512 and width 1024.
        var size = ReadLine(stream).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (size.Length != 4 || size[0] != "-Y" || size[2] != "+X"
            || !int.TryParse(size[1], out var height) || !int.TryParse(size[3], out var width) || width <= 0 || height <= 0)
            throw new InvalidDataException("Unsupported Radiance resolution line.");

        var pixels = new float[width * height * 3];
        // One buffer of four bytes per texel is reused for every row.
        var scanline = new byte[width * 4];
        for (var y = 0; y < height; y++)
        {
            ReadScanline(stream, scanline, width);
            for (var x = 0; x < width; x++)
            {
                var e = scanline[(x * 4) + 3];
                var i = ((y * width) + x) * 3;
                // A zero exponent leaves the texel black, as the array starts at zero.
                if (e == 0)
                    continue;

                // RGBE: the shared exponent scales each mantissa byte; 128 is 2^0.
                var f = MathF.ScaleB(1f, e - (128 + 8));
                pixels[i] = scanline[x * 4] * f;
                pixels[i + 1] = scanline[(x * 4) + 1] * f;
                pixels[i + 2] = scanline[(x * 4) + 2] * f;
            }
        }

        return new RadianceHdrImage(width, height, pixels);
    }

    /// <summary>Averages each <paramref name="factor"/> x <paramref name="factor"/> block; edge blocks take what is left.</summary>
    public RadianceHdrImage Downsample(int factor)
    {
        // A factor of one or less returns this same instance, not a copy.
        if (factor <= 1)
            return this;

        // Rounded up, so a width of 10 with factor 4 gives 3 columns, the last averaging only 2
        // source columns.
        var width = Math.Max(1, (Width + factor - 1) / factor);
        var height = Math.Max(1, (Height + factor - 1) / factor);
        var pixels = new float[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var sum = Vector3.Zero;
                var count = 0;
                for (var sy = y * factor; sy < Math.Min(Height, (y + 1) * factor); sy++)
                {
                    for (var sx = x * factor; sx < Math.Min(Width, (x + 1) * factor); sx++)
                    {
                        sum += Texel(sx, sy);
                        count++;
                    }
                }

                // Every block starts inside the image, so count is at least one.
                var mean = sum / count;
                var i = ((y * width) + x) * 3;
                pixels[i] = mean.X;
                pixels[i + 1] = mean.Y;
                pixels[i + 2] = mean.Z;
            }
        }

        return new RadianceHdrImage(width, height, pixels);
    }

    public Vector3 Texel(int x, int y)
    {
        // Same row-major layout as Pixels: three floats per texel.
        var i = ((y * Width) + x) * 3;
        return new Vector3(Pixels[i], Pixels[i + 1], Pixels[i + 2]);
    }

    /// <summary>Bilinear sample at texture coordinates; U wraps around the seam, V is clamped at the poles.</summary>
    public Vector3 Sample(float u, float v)
    {
        // Subtracting half a texel puts texel centres at whole numbers, so u = 0.125 in a map 4
        // wide lands exactly on column 0.
        var fx = (u * Width) - 0.5f;
        // Clamping and the limit on y1 keep both rows inside the image at the poles.
        var fy = Math.Clamp((v * Height) - 0.5f, 0f, Height - 1);
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;
        var y1 = Math.Min(y0 + 1, Height - 1);
        // The double modulo wraps negative columns: x0 = -1 in a map 4 wide gives 3, so u near 0
        // blends the last and first columns.
        var xa = ((x0 % Width) + Width) % Width;
        var xb = (xa + 1) % Width;

        var top = Vector3.Lerp(Texel(xa, y0), Texel(xb, y0), tx);
        var bottom = Vector3.Lerp(Texel(xa, y1), Texel(xb, y1), tx);
        return Vector3.Lerp(top, bottom, ty);
    }

    private static void ReadScanline(Stream stream, byte[] scanline, int width)
    {
        var head = new byte[4];
        stream.ReadExactly(head);

        // New-style run-length encoding: 2, 2, then the width; each channel follows on its own.
        if (width >= 8 && width < 32768 && head[0] == 2 && head[1] == 2 && ((head[2] << 8) | head[3]) == width)
        {
            // Encoded rows store each channel whole, R then G then B then E, and each value is
            // written to its slot in the interleaved buffer.
            for (var channel = 0; channel < 4; channel++)
            {
                var x = 0;
                while (x < width)
                {
                    var count = ReadByte(stream);
                    // A count above 128 is a run: 130 gives two copies of the next byte.
                    if (count > 128)
                    {
                        // A run: one value repeated count - 128 times.
                        count -= 128;
                        var value = ReadByte(stream);
                        if (x + count > width)
                            throw new InvalidDataException("Radiance run overruns the scanline.");
                        for (var k = 0; k < count; k++)
                            scanline[((x + k) * 4) + channel] = (byte)value;
                    }
                    else
                    {
                        // A count of 1 to 128 is followed by that many literal bytes; zero or an
                        // overrun is rejected.
                        if (count == 0 || x + count > width)
                            throw new InvalidDataException("Radiance literal overruns the scanline.");
                        for (var k = 0; k < count; k++)
                            scanline[((x + k) * 4) + channel] = (byte)ReadByte(stream);
                    }

                    x += count;
                }
            }

            return;
        }

        // Flat RGBE texels.
        head.CopyTo(scanline, 0);
        stream.ReadExactly(scanline, 4, scanline.Length - 4);
    }

    private static int ReadByte(Stream stream)
    {
        var b = stream.ReadByte();
        // Ends the decode with EndOfStreamException instead of returning -1.
        return b < 0 ? throw new EndOfStreamException() : b;
    }

    private static string ReadLine(Stream stream)
    {
        var text = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n')
            text.Append((char)b);

        // Bytes become characters one for one and a trailing carriage return is dropped; end of
        // stream throws only when nothing was read, so a last line without a newline is still
        // returned.
        return b < 0 && text.Length == 0 ? throw new EndOfStreamException() : text.ToString().TrimEnd('\r');
    }
}
