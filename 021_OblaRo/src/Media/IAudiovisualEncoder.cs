using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// Every method takes separate input and output paths plus an IExecutionStatus. None returns a
/// value, so callers read results from the written output file.
/// </summary>
public interface IAudiovisualEncoder
{
    /// <summary>
    /// If any audio or video stream has negative start/PTS values, attempts to offset all streams
    /// so the lowest timestamp starts at 0 and writes result to output file with desired container.
    /// If alraedy positive stream timestamps and the output extension is .ts, then just converts to
    /// avoid unsupported container for stream starting at 0 (true for .mp4). Mkv supports starting at 0
    /// but this method still performs pass through to materialize file, because:
    /// - original can be in same folder and open with .mkv extension but have another container (ambiguous for MPV).
    /// - original could have a non-zero start but later in the recording start exactly at zero; offset recorded in a container
    ///   property is invalid because requires variable offsets, which this method normalizes to one or zero.
    /// - ensures we always have a new file to reference that isn't open at the OS level (isn't WPF controls).
    /// </summary>
    Task OffsetNegativeVideoTimestamps(string path, string outputPath, IExecutionStatus status);

    /// <summary>
    /// Aligns all audio/video stream PTS to zero, rounds audio/video durations to exact frame count,
    /// trims active duration to the cue end with stream copy (never stops video at the cue out; that
    /// ghosted the last frame under a playhead parked on the cue), then trims and reencodes for the
    /// fail-safe profile (AAC HE, H.264 profile/level). Writes one file to output path.
    /// </summary>
    Task Reencode(string path, string outputFilePath, FailSafeReencodeParameters param, IExecutionStatus status);

    /// <summary>
    /// Only EncodeAudio takes a range, and the range is nullable. The EncodingProfile sets the
    /// output encoding here, while Reencode uses FailSafeReencodeParameters instead.
    /// </summary>
    Task EncodeAudio(string path, TimeRange? range, string outputFilePath, Timelines.EncodingProfile profile, IExecutionStatus status);

    /// <summary>
    /// Losslessly joins <paramref name="inputFilePaths"/> in order into
    /// <paramref name="outputFilePath"/> via ffmpeg stream copy (concat demuxer — no codec is
    /// used in the pass, so nothing is re-encoded or overwritten). Used by timeline render:
    /// assembled audio/video segments that share a codec, format, size, and frame rate join
    /// cleanly, and audio whose block is not a whole number of codec frames survives the join
    /// intact, where a raw byte concatenation of two encoded files of the same codec is invalid.
    /// </summary>
    Task Concatenate(IReadOnlyList<string> inputFilePaths, string outputFilePath, IExecutionStatus status);

    /// <summary>
    /// Encodes a numbered image sequence (<paramref name="inputPath"/> is a pattern such as
    /// <c>%09d.png</c>) into a video at <paramref name="param"/>'s frame rate.
    /// </summary>
    Task EncodeFramesToVideo(string inputPath, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
}
