/*
 * Runs Windows Runtime OCR on a Raster and returns words whose boxes are normalised to the image
 * size. Availability is probed once through a lazy value, and each thread that recognizes creates
 * its own engine. Recognize decodes the raster into a BGRA premultiplied SkiaSharp bitmap, scales
 * it down so its longer side fits the engine's limit, copies it into a SoftwareBitmap and waits on
 * the engine synchronously. Raw rasters are converted pixel by pixel from their declared format,
 * while encoded ones go through a SkiaSharp codec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using OblaRo.Services.TextRecognition;
using SkiaSharp;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using OcrEngine = Windows.Media.Ocr.OcrEngine;

namespace OblaRo.Media;

/// <summary>
/// Recognizes text with the Windows Runtime OCR engine. Available when the device has
/// a language pack installed that holds a recognizer (optical character recognition);
/// <see cref="IsAvailable"/> reports that, as probed once per instance.
/// </summary>
public sealed class WindowsOcrEngine : IOcrEngine
{
    /// <summary>
    /// Images with a side under 40 pixels after decoding are not sent to the engine and yield no
    /// words.
    /// </summary>
    internal const int MinimumSide = 40;

    /// <summary>
    /// Holds null when OCR can run and otherwise the reason it cannot; Probe runs at most once,
    /// even when several threads read it first at the same time.
    /// </summary>
    private readonly Lazy<string?> _unavailable = new(Probe, LazyThreadSafetyMode.ExecutionAndPublication);

    // Each thread lazily creates and holds its own engine; the engines are never disposed.
    private readonly ThreadLocal<OcrEngine?> _engines = new(CreateEngine);

    public bool IsAvailable => _unavailable.Value is null;

    public string? UnavailableReason => _unavailable.Value;

    private static string? Probe()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return "Windows OCR requires Windows 10 or later.";
        }

        try
        {
            // An empty recognizer language list means no language pack with OCR is installed.
            if (OcrEngine.AvailableRecognizerLanguages.Count == 0)
            {
                return "No Windows OCR language pack is installed. Add a language with its optical character recognition feature under Settings ▸ Time & Language ▸ Language.";
            }

            // The engine created here only tests creation and is discarded; each thread later
            // makes its own.
            return CreateEngine() is null
                ? "Windows OCR could not be started for any installed language."
                : null;
        }
        catch (Exception ex)
        {
            // Any failure becomes the reason text, so reading IsAvailable does not throw for it.
            return "Windows OCR is not available: " + ex.Message;
        }
    }

    /// <summary>
    /// Tries the user profile languages first, then en-US if supported, then each installed
    /// recognizer language in turn, and returns null if none yields an engine.
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();

        if (engine is not null)
        {
            return engine;
        }

        if (Language.IsWellFormed("en-US"))
        {
            var language = new Language("en-US");

            if (OcrEngine.IsLanguageSupported(language))
            {
                engine = OcrEngine.TryCreateFromLanguage(language);

                if (engine is not null)
                {
                    return engine;
                }
            }
        }

        // The first installed language that creates an engine is used.
        return OcrEngine.AvailableRecognizerLanguages
            .Select(OcrEngine.TryCreateFromLanguage)
            .FirstOrDefault(e => e is not null);
    }

    public OcrResult Recognize(Raster raster, CancellationToken ct)
    {
        // Unavailability surfaces as an exception carrying the probe's reason.
        if (_unavailable.Value is { } reason)
        {
            throw new InvalidOperationException(reason);
        }

        ct.ThrowIfCancellationRequested();

        // A successful probe does not guarantee an engine on this thread, so each thread checks
        // its own.
        if (_engines.Value is not { } engine)
        {
            throw new InvalidOperationException("Windows OCR could not be started on this thread.");
        }

        // The side limit is the engine's maximum image dimension, capped at 5200 pixels.
        var limit = (int)Math.Min(OcrEngine.MaxImageDimension, 5200u);
        using var source = Decode(raster, limit);
        var width = source.Width;
        var height = source.Height;

        // The empty result still reports the decoded size.
        if (width < MinimumSide || height < MinimumSide)
        {
            return new OcrResult(Array.Empty<OcrWord>(), width, height);
        }

        ct.ThrowIfCancellationRequested();

        using var softwareBitmap = ToSoftwareBitmap(source);

        // Blocks on the asynchronous call; the token cancels the wait through AsTask.
        var result = engine.RecognizeAsync(softwareBitmap).AsTask(ct).GetAwaiter().GetResult();
        var words = new List<OcrWord>();
        // The line index counts recognized lines from zero and advances even for a line with no
        // words.
        var line = 0;

        foreach (var recognized in result.Lines)
        {
            foreach (var word in recognized.Words)
            {
                // Boxes are normalised against the decoded, possibly scaled size, so as fractions
                // they keep the same proportions as on the original image.
                words.Add(new OcrWord(word.Text, Normalize(word.BoundingRect, width, height), 1d, line));
            }

            line++;
        }

        // Windows OCR does not expose a per-word confidence.
        return new OcrResult(words, width, height);
    }

    internal static NormalizedBox Normalize(Rect r, int width, int height)
    {
        // Each value becomes a fraction of the image side: an X of 100 in a 400-pixel-wide image
        // gives 0.25.
        return new NormalizedBox((float)(r.X / width), (float)(r.Y / height), (float)(r.Width / width), (float)(r.Height / height));
    }

    internal static (int Width, int Height) Fit(int width, int height, int limit)
    {
        // The longer side decides the scale, and the aspect ratio is kept.
        var larger = Math.Max(width, height);

        if (larger <= limit)
        {
            return (width, height);
        }

        var scale = (double)limit / larger;

        // For 8000 by 2000 with a limit of 5200 the scale is 0.65, giving 5200 by 1300; Math.Max
        // keeps a very thin side from rounding to zero pixels.
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    internal static SKBitmap Decode(Raster raster, int limit)
    {
        var bitmap = raster.Encoding == RasterEncoding.Raw ? FromRaw(raster) : FromEncoded(raster);
        var (width, height) = Fit(bitmap.Width, bitmap.Height, limit);

        // A bitmap that already fits is returned as is, and the caller disposes it.
        if (width == bitmap.Width && height == bitmap.Height)
        {
            return bitmap;
        }

        // The unscaled bitmap is disposed once the resize has either produced a copy or failed.
        using (bitmap)
        {
            return bitmap.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                ?? throw new InvalidOperationException("The raster could not be resized for recognition.");
        }
    }

    private static SKBitmap FromEncoded(Raster raster)
    {
        // The whole stream is copied into SKData so the codec reads from memory.
        using var data = SKData.CreateCopy(ReadAll(raster.Stream));
        using var codec = SKCodec.Create(data) ?? throw new InvalidDataException("The encoded raster could not be decoded.");
        // The decode target is forced to BGRA premultiplied, the layout later handed to Windows.
        var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul);

        return SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("The encoded raster has no decodable image.");
    }

    private static SKBitmap FromRaw(Raster raster)
    {
        var width = raster.Resolution.Width;
        var height = raster.Resolution.Height;
        var channels = raster.PixelFormat switch
        {
            RasterPixelFormat.Bgra8888 => 4,
            RasterPixelFormat.Rgba8888 => 4,
            RasterPixelFormat.Rgb => 3,
            RasterPixelFormat.Grayscale => 1,
            _ => throw new NotSupportedException($"Raw raster pixel format {raster.PixelFormat} is not supported for OCR."),
        };
        // Without a stride, rows are taken as tightly packed: 100 Rgb pixels give 300 bytes per
        // row.
        var stride = raster.Stride ?? width * channels;
        var bytes = ReadAll(raster.Stream);

        // For that example with 50 rows, at least 15000 bytes are required.
        if (bytes.Length < stride * height)
        {
            throw new InvalidDataException("The raster holds fewer bytes than its size and stride require.");
        }

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var destination = bitmap.GetPixelSpan();

        for (var row = 0; row < height; row++)
        {
            var source = bytes.AsSpan(row * stride, width * channels);
            // Target rows step by RowBytes, which may exceed width times four when the bitmap pads
            // its rows.
            var target = destination.Slice(row * bitmap.RowBytes, width * 4);

            for (var column = 0; column < width; column++)
            {
                var from = column * channels;
                var to = column * 4;

                switch (raster.PixelFormat)
                {
                    case RasterPixelFormat.Bgra8888:
                        source.Slice(from, 4).CopyTo(target.Slice(to, 4));
                        break;
                    case RasterPixelFormat.Rgba8888:
                        // RGBA and RGB sources swap red and blue into BGRA order, and RGB gets
                        // full opacity.
                        target[to] = source[from + 2];
                        target[to + 1] = source[from + 1];
                        target[to + 2] = source[from];
                        target[to + 3] = source[from + 3];
                        break;
                    case RasterPixelFormat.Rgb:
                        target[to] = source[from + 2];
                        target[to + 1] = source[from + 1];
                        target[to + 2] = source[from];
                        target[to + 3] = 0xff;
                        break;
                    default:
                        // Grayscale copies its single byte into blue, green and red, with full
                        // opacity.
                        target[to] = source[from];
                        target[to + 1] = source[from];
                        target[to + 2] = source[from];
                        target[to + 3] = 0xff;
                        break;
                }
            }
        }

        return bitmap;
    }

    private static SoftwareBitmap ToSoftwareBitmap(SKBitmap bitmap)
    {
        // Rows without padding are copied in one go; padded rows are repacked first.
        var bytes = bitmap.RowBytes == bitmap.Width * 4 ? bitmap.GetPixelSpan().ToArray() : Repack(bitmap);
        var buffer = bytes.AsBuffer();

        // The pixel format and alpha mode match the BGRA premultiplied layout of the SkiaSharp
        // bitmap.
        return SoftwareBitmap.CreateCopyFromBuffer(buffer, BitmapPixelFormat.Bgra8, bitmap.Width, bitmap.Height, BitmapAlphaMode.Premultiplied);
    }

    private static byte[] Repack(SKBitmap bitmap)
    {
        // The packed row length is width times four, which drops any padding beyond that in
        // RowBytes.
        var rowBytes = bitmap.Width * 4;
        var result = new byte[rowBytes * bitmap.Height];
        var source = bitmap.GetPixelSpan();

        for (var row = 0; row < bitmap.Height; row++)
        {
            source.Slice(row * bitmap.RowBytes, rowBytes).CopyTo(result.AsSpan(row * rowBytes, rowBytes));
        }

        return result;
    }

    private static byte[] ReadAll(Stream stream)
    {
        // A memory stream whose buffer is exactly its contents is returned without copying,
        // whatever its current position.
        if (stream is MemoryStream memory && memory.TryGetBuffer(out var buffer) && buffer.Offset == 0 && buffer.Count == buffer.Array!.Length)
        {
            return buffer.Array;
        }

        // Seekable streams are rewound so the whole content is read; others are read from their
        // current position.
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);

        return copy.ToArray();
    }
}
