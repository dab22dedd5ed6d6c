using System.Diagnostics;
using static OblaRo.Log;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Generates the benchmark's test clip with ffmpeg — lavfi's deterministic test pattern at
/// 1080p30 — into the given folder, reused across runs. No ffmpeg at the given path: the
/// benchmark's video stage is skipped (said so in the results text).
/// </summary>
public static class BenchmarkClip
{
    /// <summary>The clip's file name (8 seconds of 1080p30) in the store.</summary>
    public const string FileName = "benchmark-testsrc2-1920x1080-30fps-8s.mp4";

    /// <summary>
    /// Returns the clip's path, generating it first when absent, or null when there is no
    /// ffmpeg binary — the caller skips the video stage on null.
    /// </summary>
    public static async Task<string?> EnsureAsync(string? ffmpegPath, string folder, CancellationToken ct)
    {
        // A missing ffmpeg is not an error: null tells the caller to skip the video stage.
        if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath))
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        // A zero-length file is treated as absent and regenerated.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return path;
        }

        // Encoding goes to a temp file moved into place only on success, so a cancelled or failed
        // run never leaves a partial clip at the reused path.
        var temp = path + ".tmp.mp4";
        // H.264 (veryfast, GOP 30) first, MPEG-4 when the ffmpeg build cannot encode it; each
        // failure is logged with the encoder's reason.
        foreach (var codec in new[] { "-c:v libx264 -preset veryfast -g 30", "-c:v mpeg4 -q:v 3" })
        {
            var args = $"-y -v error -f lavfi -i testsrc2=size=1920x1080:rate=30 -t 8 {codec} -pix_fmt yuv420p -movflags +faststart";
            var startInfo = new ProcessStartInfo(ffmpegPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            // Splitting on single spaces works only because the argument string holds no quoted or
            // spaced values.
            foreach (var arg in args.Split(' '))
            {
                startInfo.ArgumentList.Add(arg);
            }
            // The output path is added as one argument so a folder containing spaces stays intact.
            startInfo.ArgumentList.Add(temp);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg did not start.");
            // Stderr is read while waiting, so a full pipe cannot block ffmpeg before it exits.
            var errors = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            if (process.ExitCode == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
            {
                File.Move(temp, path, overwrite: true);
                return path;
            }

            Info("ffmpeg could not generate the benchmark clip with " + codec + ": " + (await errors).Trim());
        }

        // Reached only when both encoders fail; the runner turns this into a skipped video stage.
        throw new InvalidOperationException("ffmpeg could not generate the test clip (see the log).");
    }
}
