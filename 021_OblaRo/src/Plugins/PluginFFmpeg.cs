using System.Text.RegularExpressions;

namespace OblaRo.Plugins;

/// <summary>What an ffmpeg run produced: the file it wrote, the elapsed time, the captured log and
/// the command line that ran.</summary>
public sealed record PluginFFmpegResult(string Path, double ElapsedSeconds, string Log, string Command);

/// <summary>What an extension's ffmpeg argument list and output name are allowed to be.
/// An argument must never name a file, a protocol or a device itself.</summary>
public static class PluginFFmpegArguments
{
    /// <summary>Arguments per run.</summary>
    public const int MaxArguments = 200;

    /// <summary>Characters per argument.</summary>
    public const int MaxArgumentLength = 4096;

    /// <summary>Options that read or write a file or an address of their own, or that replace the
    /// run's own input.</summary>
    private static readonly HashSet<string> RefusedOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "-i", "-filter_script", "-filter_complex_script", "-lavfi_script",
        "-pass", "-passlogfile", "-report", "-dump_attachment", "-attach", "-fpre",
        "-vstats", "-vstats_file", "-progress", "-sdp_file", "-protocol_whitelist", "-protocol_blacklist",
        "-init_hw_device", "-hwaccel_device", "-filter_hw_device", "-f_strict", "-map_metadata_file",
        "-dump", "-isync",
    };

    /// <summary>Output formats that write files of their own naming, or whose output is not the
    /// media the run is meant to produce.</summary>
    private static readonly HashSet<string> RefusedFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "tee", "segment", "stream_segment", "ssegment", "hls", "dash", "smoothstreaming", "fifo",
        "image2", "image2pipe", "webm_chunk", "webm_dash_manifest",
        "framehash", "framemd5", "framecrc", "hash", "md5", "crc",
    };

    /// <summary>Argument content that reads or writes a file itself, whatever it is attached to:
    /// filters that read a file (<c>movie=</c>, <c>amovie=</c>, <c>subtitles=</c>, <c>ass=</c>),
    /// options that name one (<c>textfile=</c>, <c>fontfile=</c>, <c>filename=</c>, <c>file=</c>,
    /// <c>stats=</c>), filters that print to a file, and <c>sendcmd</c>/<c>zmq</c>. Matching is a
    /// case-insensitive substring scan.</summary>
    private static readonly string[] RefusedFragments = { "movie=", "amovie=", "subtitles=", "ass=", "textfile=",
        "fontfile=", "filename=", "file=", "stats=", "sendcmd", "zmq", "metadata=mode=print", "ametadata=mode=print",
        "@" };

    /// <summary>Output name extensions that select a muxer writing files of its own naming.</summary>
    private static readonly Dictionary<string, string> RefusedOutputExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".m3u8"] = "hls", [".mpd"] = "dash", [".chk"] = "webm_chunk", [".xml"] = "webm_dash_manifest",
        };

    /// <summary>A protocol or a drive spelled directly at the start of an argument: a scheme followed
    /// by a colon (<c>https:</c>, <c>concat:</c>, <c>file:</c>, <c>tcp:</c>) or a drive (<c>C:</c>).</summary>
    private static readonly Regex ProtocolOrDrive = new("^[A-Za-z][A-Za-z0-9+.\\-]*:", RegexOptions.Compiled);

    /// <summary>Names one output file for one run: a pattern (<c>track0-%02d.jpg</c>) would spread one
    /// run across many files, so any <c>%</c> is refused, as are extensions that select a muxer
    /// writing files of its own naming.</summary>
    public static void ValidateOutputFilename(string filename)
    {
        // Checked before the extension, so a name such as "a%d.m3u8" is refused for the pattern
        // first.
        if (filename.Contains('%'))
        {
            // The message quotes a shortened name, so a long name still gives an error of readable
            // size.
            throw new ArgumentException(
                $"ffmpeg output name '{Shorten(filename)}' is not allowed: '%' is a file-sequence pattern, and a run writes one file.");
        }

        // Path.GetExtension keeps the dot, matching the keys, so "out.M3U8" yields ".M3U8" and the
        // case-insensitive table still finds hls. A name with no extension yields an empty string,
        // which is not a key.
        var extension = Path.GetExtension(filename);
        // Only these four extensions are refused here; any other extension passes this check.
        if (RefusedOutputExtensions.TryGetValue(extension, out var muxer))
        {
            // The message names the muxer the extension would select, so the extension can see why
            // the name was refused.
            throw new ArgumentException(
                $"ffmpeg output name '{Shorten(filename)}' is not allowed: '{extension}' selects the {muxer} muxer, which writes files of its own naming.");
        }
    }

    /// <summary>Refuses an argument list that could steer ffmpeg at a file or protocol of its own:
    /// too many or empty or overlong arguments, backslashes, a leading slash, <c>..</c>, a protocol
    /// or a drive, the <see cref="RefusedFragments"/>, the <see cref="RefusedOptions"/>, and the
    /// refused formats after <c>-f</c>.</summary>
    public static void Validate(IReadOnlyList<string> arguments)
    {
        // The count is checked before any argument is scanned, so an oversized list costs nothing
        // to refuse.
        if (arguments.Count > MaxArguments)
        {
            throw new ArgumentException($"Too many ffmpeg arguments ({arguments.Count}; the limit is {MaxArguments}).");
        }

        // The checks run in a fixed order and the first one to fail throws, so each message names
        // only the first rule an argument breaks.
        for (var index = 0; index < arguments.Count; index++)
        {
            // Every argument is checked, option values as well as option names, because a value is
            // where a path or a filter would be spelled.
            var argument = arguments[index];
            // Positions in the messages count from 1, so the first argument is reported as
            // argument 1.
            if (string.IsNullOrEmpty(argument))
            {
                throw new ArgumentException($"ffmpeg argument {index + 1} is empty.");
            }

            // Length is checked before the substring and regex scans, so no scan ever runs over
            // more than 4096 characters.
            if (argument.Length > MaxArgumentLength)
            {
                throw new ArgumentException($"ffmpeg argument {index + 1} is too long.");
            }

            // Any backslash is refused, even one used as an escape inside a filter string.
            if (argument.Contains('\\'))
            {
                throw new ArgumentException($"ffmpeg argument '{Shorten(argument)}' is not allowed: backslashes are for paths.");
            }

            // A leading slash starts an absolute path, which ffmpeg would write as one more output;
            // a bare name stays in the run's own working folder.
            if (argument.StartsWith('/'))
            {
                throw new ArgumentException($"ffmpeg argument '{Shorten(argument)}' is not allowed: a leading '/' is for paths.");
            }

            // Refuses any "..", including one inside a plain value such as "a..b", not only path
            // steps.
            if (argument.Contains(".."))
            {
                throw new ArgumentException($"ffmpeg argument '{Shorten(argument)}' is not allowed: '..' is for paths.");
            }

            // Anchored at the start and needing a letter first, so "-c:v" and "0:a" do not match,
            // but "C:", "concat:x" and "file:x" do.
            if (ProtocolOrDrive.IsMatch(argument))
            {
                throw new ArgumentException($"ffmpeg argument '{Shorten(argument)}' is not allowed: it names a protocol or a drive.");
            }

            // A case-insensitive substring scan catches a fragment anywhere in an argument, for
            // example "scale=1,movie=x". "@" is in the list, so no argument may contain it.
            foreach (var fragment in RefusedFragments)
            {
                if (argument.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"ffmpeg argument '{Shorten(argument)}' is not allowed: '{fragment}' reads or writes a file.");
                }
            }

            // Only arguments starting with '-' are looked up as options, so a value such as
            // "libx264" is never compared against the option names.
            if (argument.StartsWith('-'))
            {
                // Only the part before the first ':' is compared, so a stream specifier cannot get
                // round the list: "-i:0" compares as "-i".
                var option = argument.Split(':', 2)[0];
                // Compared ignoring case, so "-I" is refused the same as "-i".
                if (RefusedOptions.Contains(option))
                {
                    throw new ArgumentException($"ffmpeg option '{option}' is not allowed: the input and the output are the extension's record and output file.");
                }

                // the format is the argument just after -f
                if (string.Equals(option, "-f", StringComparison.OrdinalIgnoreCase)
                    && index + 1 < arguments.Count && RefusedFormats.Contains(arguments[index + 1]))
                {
                    // A trailing "-f" with nothing after it is not refused here. Only the argument
                    // straight after "-f" is checked as a format name.
                    throw new ArgumentException($"ffmpeg format '{arguments[index + 1]}' is not allowed: it writes files of its own naming.");
                }
            }
        }
    }

    /// <summary>
    /// Long arguments are cut to 57 characters plus "...", 60 in all, so an error message stays
    /// short whatever the extension sent.
    /// </summary>
    private static string Shorten(string argument) =>
        argument.Length <= 60 ? argument : argument[..57] + "...";
}
