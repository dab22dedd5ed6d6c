/*
 * Turns a BenchmarkResult into the report as plain text: a title with the start time, the context
 * line, a fixed-width header, then one row per stage. A stage with a note prints only its name and
 * note. A measured stage prints twelve padded columns, and the video stage adds a decoder line
 * under its row.
 */
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Renders a benchmark result as the plain-text table the console page shows and Copy puts
/// on the clipboard — fixed-width columns.
/// </summary>
public static class BenchmarkReport
{
    /// <summary>The printable table: a title, the context line, a header row, one row per stage, and the decoder counters for video rows.</summary>
    public static string Format(BenchmarkResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"OblaRo presentation benchmark — {result.StartedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(result.Context);
        sb.AppendLine(
            $"{"stage",-16} {"rendered/s",10} {"presented/s",11} {"p50",7} {"p95",7} {"p99",7} {"max",7} {"present",8} {"gpu",7} {"coalesced",9} {"late",5} {"gc 0/1/2",9}");
        foreach (var r in result.Stages)
        {
            var s = r.Summary;
            // A note marks a skipped stage, such as the video stage when no clip could be made, so
            // its summary columns are left out.
            if (r.Note is not null)
            {
                sb.AppendLine($"{r.Stage.Name,-16} {r.Note}");
                continue;
            }

            // Presented/s divides by the window length, floored at 1 ms so an empty window cannot
            // divide by zero; for example, 180 presented over 6 s prints 180.0.
            var row = new[]
            {
                $"{r.Stage.Name,-16}",
                $"{s.RenderedPerSecond,10:0.0}",
                $"{r.Presented / Math.Max(s.Window.TotalSeconds, 0.001),11:0.0}",
                $"{Ms(s.FrameP50Ms),7}",
                $"{Ms(s.FrameP95Ms),7}",
                $"{Ms(s.FrameP99Ms),7}",
                $"{Ms(s.FrameMaxMs),7}",
                $"{Ms(s.Rendered > 0 ? s.PresentMeanMs : double.NaN),8}",
                $"{Ms(s.GpuMeanMs),7}",
                $"{r.Coalesced,9}",
                $"{s.Late,5}",
                $"{s.Gc0 + "/" + s.Gc1 + "/" + s.Gc2,9}",
            };
            sb.AppendLine(string.Join(" ", row));
            // Matched by key, so only the stage sharing Video's key gets the counter line; a
            // missing decoder prints "?".
            if (r.Stage.Key == PerformanceBenchmark.Video.Key)
            {
                sb.AppendLine(
                    $"{"",-16} video: {r.VideoFramesPerSecond:0.0} frames/s to the engine · dropped {r.VideoDropped} · delayed {r.VideoDelayed} · {r.VideoDecoder ?? "?"} decode · hand-off {r.HandOffMs:0.00} ms/frame");
            }
        }
        sb.AppendLine("times in ms; present = the target's read-back or GPU finish inside render; gpu = timer queries (— when off)");
        return sb.ToString();

        // NaN prints as a dash, matching the footer's legend; invariant culture keeps the decimal
        // point the same in every locale.
        static string Ms(double value) =>
            double.IsNaN(value) ? "—" : value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
