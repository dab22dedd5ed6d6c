namespace OblaRo.Media;

using Collections;
using Drawing;
using IO;
using Services;
using Settings;
using Spatial;
using Threading;
using SKBitmap = SkiaSharp.SKBitmap;
using SKColor = SkiaSharp.SKColor;

[ServiceRegistration(CreationPolicy.Shared, typeof(IFFmpegPeakProvider), typeof(IPeakProvider), typeof(IFFmpegWaveformProvider))]
public class FFmpegPeakProvider : ServiceBase, IFFmpegPeakProvider, IFFmpegWaveformProvider
{
    public FFmpegPeakProvider(
        Func<IFFmpegAudiovisualEncoder> ffmpegFactory,
        IMediaContext mediaContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        this.FFmpegEncoder = ffmpegFactory();
        this.MediaContext = mediaContext;
    }

    public WaveformSettings WaveformSettings { get; } = new();

    public IMediaContext MediaContext { get; }

    public async Task<IReadOnlyArray<PeakInfo>> GetPeaks(string mediaPath, WaveformInfo info, CancellationToken token = default)
    {
        List<PeakInfo> peaks = [];

        using var tmp = new TempFolder(this.OblaRoContext.FileManager);

        var totalRange = info.WaveformRange;

        // Calculate the number of peaks required to have a max of n seconds of audio per peak.
        var numberOfPeaks = (int)Math.Ceiling(totalRange.Duration.TotalSeconds / info.PeakDurationSeconds);
        // For example, 95 s at 2 s per peak gives ceil(47.5) = 48 peaks. A zero or negative
        // duration returns empty without running the encoder.
        if (numberOfPeaks <= 0)
        {
            return ReadOnlyArray<PeakInfo>.Empty;
        }

        // The image has one column per peak. A height of 300 gives 150 rows for each half of the
        // waveform.
        var imageSize = new SizeI(numberOfPeaks, 300);
        var foreground = new Color("#FE7F3F00"); // Transparent #FE7F3F
        var background = new Color("#00000000"); // Transparent
        var imagePath = tmp.GetFirstAvailableFilePathWithExtension(".png");
        // Because of the ceiling, this can be below PeakDurationSeconds. For example, 95 s / 48
        // columns ≈ 1.979 s per column.
        var secondsPerPixel = totalRange.Duration.TotalSeconds / numberOfPeaks;

        await this.FFmpegEncoder.GenerateAudioWaveformImage(
            mediaPath,
            totalRange,
            foreground,
            background,
            imageSize,
            imagePath,
            new ExecutionStatus(token));

        var loaded = SKBitmap.Decode(imagePath);
        // An image that cannot be decoded yields empty peaks.
        if (loaded is null)
        {
            return ReadOnlyArray<PeakInfo>.Empty;
        }

        var tForeground = foreground.ToSKColor();
        var tBackground = background.ToSKColor();
        for (var x = 0; x < imageSize.Width; x++)
        {
            var minMax = this.GetMinMax(x, tForeground, tBackground, loaded);
            // Each peak is stamped with the start time of its column.
            var t = totalRange.Begin + TimeSpan.FromSeconds(x * secondsPerPixel);
            var peak = new PeakInfo(minMax.Begin, minMax.End, t);
            peaks.Add(peak);
        }

        return peaks.AsReadOnlyArray();
    }

    /// <summary>
    /// This is a linear alternative to GetMinMax. It walks outward from the middle row until it
    /// reaches background, then scales by half-height. The swap keeps the smaller value first.
    /// </summary>
    protected Range BruteForceMinMaxRangeFinderAlgorithm(int col, SKColor foreground, SKColor background, SKBitmap source)
    {
        // B = from the middle of the column check each pixel upward until the background is found, which is the most intense positive point of the audio
        var i = source.Height / 2;
        var b = i + 1;
        var t = i - 1;

        for (; b >= 0 && source.GetPixel(col, b) != background; b--)
        {
        }

        var fb = -((float)(b - i) / (float)i);

        for (; t < source.Height && source.GetPixel(col, t) != background; t++)
        {
        }

        var ft = (float)(i - t) / (float)i;
        if (ft > fb)
        {
            (ft, fb) = (fb, ft);
        }

        return new Range(ft, fb);
    }

    /// <summary>
    /// The result is Range(lower extent as a negative fraction, upper extent as a positive
    /// fraction) of half-height. For example, with height 300, an edge at row 60 gives 0.6 and an
    /// edge at row 210 gives -0.4.
    /// </summary>
    protected Range GetMinMax(int x, SKColor foreground, SKColor background, SKBitmap source)
    {
        // Search from the middle of the image for a non-background pixel upward (positive) or downwards (negative).
        var hZero = source.Height / 2;

        // Check the upper half of the image (positive)
        var offsetUpper = this.GetPeakYOffset(x, 0, hZero - 1, foreground, background, source);

        // Check the lower half of the image (negative)
        var offsetLower = this.GetPeakYOffset(x, hZero, source.Height - 1, foreground, background, source);

        // Cap the zero-centric relative offsets and return them.
        var fb = (float)(hZero - offsetUpper) / hZero;
        return new Range(-((float)(offsetLower - hZero) / hZero), fb);
    }

    /// <summary>
    /// This binary-searches [yMin, yMax] for the outer edge of the foreground in column x.
    /// Recursion depth is about log2 of the range height.
    /// </summary>
    protected int GetPeakYOffset(int x, int yMin, int yMax, SKColor foreground, SKColor background, SKBitmap source)
    {
        // Binary-search for the edge of the foreground and return its row
        var hZero = source.Height / 2;

        // Set a new heuristic peak
        var peak = (yMax + yMin) / 2;
        var inspect = source.GetPixel(x, peak);
        // Ranges starting above the middle row search upward. The lower-half call starts at hZero,
        // so it falls through to the next branch.
        if (yMin < hZero)
        {
            // Search the top half
            if (inspect != background)
            {
                // Here's a peak or a gap
                if (peak == yMin || peak == yMax || (peak > 0 && source.GetPixel(x, peak - 1) == background))
                {
                    // No up-slope here, or we are looking at parts of a pixel, or the top or bottom of the image. Return the peak.
                    return peak;
                }

                // Keep looking for the gap
                return this.GetPeakYOffset(x, yMin, peak - 1, foreground, background, source);
            }

            // Keep looking for the peak
            return this.GetPeakYOffset(x, peak + 1, yMax, foreground, background, source);
        }

        if (yMax > hZero)
        {
            // Search the bottom half
            if (inspect != background)
            {
                // Here's a peak
                if (peak == yMin || peak == yMax || (peak < source.Height - 1 && source.GetPixel(x, peak + 1) == background))
                {
                    // No up-slope here, or we are looking at parts of a pixel, or the top or bottom of the image. Return the peak.
                    return peak;
                }

                return this.GetPeakYOffset(x, peak + 1, yMax, foreground, background, source);
            }

            // Keep looking for the peak
            return this.GetPeakYOffset(x, yMin, peak - 1, foreground, background, source);
        }

        // Returning the middle row means a zero extent for this half.
        return hZero;
    }

    private string PrepareString(string keyword, string line)
    {
        var at = line.IndexOf(keyword);
        var sub = line[at..];
        return sub[keyword.Length..];
    }

    private void SavePeaksToCache(IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
    {
        this.CachedPeaks = new PeakCache(peaks, samplesPerPeak);
    }

    private IFFmpegAudiovisualEncoder FFmpegEncoder { get; }

    private PeakCache CachedPeaks { get; set; }
}
