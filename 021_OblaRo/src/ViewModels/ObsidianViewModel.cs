/*
 * A playground dialog that times PDF opening and rendering over a file or a folder tree and plays
 * a video through a player view model. BeginPdfRun starts RunPdfs on the thread pool; RunPdfs
 * picks a strategy delegate, walks the PDF paths and writes per-file times into a shared
 * StringBuilder, publishing it to Log after each file. IsPdfRunning is the shared flag: StopPdfRun
 * clears it, the file loop stops when it is cleared, and CanClose refuses to close while it is
 * set. PlayVideo resolves VideoPath to a URL, file or first MP4 in a folder before opening it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IObsidianViewModel))]
public class ObsidianViewModel : DialogViewModelBase, IObsidianViewModel
{
    private IMediaProvider MediaProvider { get; }

    public ObsidianViewModel(IMediaProvider mediaProvider, IShowcasePlayerViewModel player, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        MediaProvider = mediaProvider;
        Player = player;
        DisplayName = "Obsidian Playground";
    }

    #region Path

    string _path = string.Empty;

    public string Path
    {
        get => _path;
        set => Notifier.SetProperty(ref _path, value);
    }

    #endregion

    #region PageCount

    int _pageCount = 1;

    public int PageCount
    {
        get => _pageCount;
        set => Notifier.SetProperty(ref _pageCount, value);
    }

    #endregion

    #region MaxCount

    int _maxCount = 999_999_999;

    public int MaxCount
    {
        get => _maxCount;
        set => Notifier.SetProperty(ref _maxCount, value);
    }

    #endregion

    #region Resolution

    /// <summary>
    /// A comma-separated list of integer resolutions that RunPdfs parses; every listed value is
    /// rendered for each page.
    /// </summary>
    string _resolution = 792f.ToInt32().ToString();

    public string Resolution
    {
        get => _resolution;
        set => Notifier.SetProperty(ref _resolution, value);
    }

    #endregion

    #region Strategy

    string _strategy = string.Empty;

    public string Strategy
    {
        get => _strategy;
        set => Notifier.SetProperty(ref _strategy, value);
    }

    #endregion

    #region Log

    string _log = string.Empty;

    public string Log
    {
        get => _log;
        set => Notifier.SetProperty(ref _log, value);
    }

    #endregion

    public void StopPdfRun()
    {
        // Only clears the flag; the running loop notices it before the next file, so the current
        // file finishes first.
        IsPdfRunning = false;
    }

    public async Task BeginPdfRun()
    {
        var log = new StringBuilder();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            IsPdfRunning = true;

            log.AppendLine("starting pdf run...");
            log.AppendLine("========================================");

            // Task.Run unwraps the returned task, so this await waits for the whole run to finish,
            // not just for it to start.
            await Task.Run(() => RunPdfs(log));
        }
        catch (OperationCanceledException)
        {
            log.AppendLine("canceled.");
        }
        catch (Exception exc)
        {
            log.AppendLine($"ERROR: {exc}");

            // Log is also set in the finally block, which adds the elapsed time.
            Log = log.ToString();
        }
        finally
        {
            sw.Stop();

            log.AppendLine("========================================");
            // Milliseconds are divided by 1000 and shown with three decimals: 1234 ms prints as
            // 1.234 sec.
            log.AppendLine($"finished pdf run in {((double)sw.ElapsedMilliseconds/1000):N3} sec");

            Log = log.ToString();
            IsPdfRunning = false;
        }
    }

    #region IsPdfRunning

    bool _isPdfRunning;

    public bool IsPdfRunning
    {
        get => _isPdfRunning;
        set => Notifier.SetProperty(ref _isPdfRunning, value);
    }

    #endregion

    public async Task RunPdfs(StringBuilder log)
    {
        // Pushes pending edits from the view, so Path, Strategy and the other inputs hold what the
        // user typed before they are read.
        await NavigationService.UpdateAllBindings(BindingUpdateDirection.Both);

        // WORKAROUND: this is the issue when we have all these wait times
        await Task.Delay(250);

        var path = Path;
        // A single path is treated as one file unless it is a folder, in which case every .pdf
        // below it is included.
        IEnumerable<string> paths = path.Yield();

        if (ViewModelContext.FileManager.IsFolder(path))
            paths = Directory.EnumerateFiles(path, "*.pdf", SearchOption.AllDirectories);

        var sw = System.Diagnostics.Stopwatch.StartNew();

        int pageCount = PageCount;
        string strategy = Strategy;
        // Resolved outside the try block below, so an unknown strategy ends the run in
        // BeginPdfRun's error handling, with no average line.
        var del = GetPdfRunStrategy(strategy);

        var times = new List<double>();

        try 
        { 
            // A non-numeric entry throws here and is caught below, which logs the error and
            // reports an average of 0 over 0 times.
            var resolutions = Resolution
                .Split(',')
                .Select(f => int.Parse(f))
                .ToArray();

            log.AppendLine("using strategy: " + strategy);
            log.AppendLine("page count: " + pageCount);
            log.AppendLine($"resolutions: [{resolutions.Select(i => i.ToString()).Join(", ")}]");

            var lastPdfFilenamePrefix = string.Empty;
            const int prefixLength = 6;

            foreach (string f in paths)
            {
                if (!IsPdfRunning)
                    throw new OperationCanceledException();

                string pdfFilenamePrefix = System.IO.Path.GetFileNameWithoutExtension(f);

                if (pdfFilenamePrefix.Length > prefixLength)
                {
                    pdfFilenamePrefix = pdfFilenamePrefix.Substring(0, prefixLength);
                }

                // Only the previous file's prefix is compared, ignoring case, so consecutive files
                // sharing the first six name characters are timed once: after Report01.pdf,
                // report02.pdf is skipped, but a later Report03.pdf after another prefix is timed
                // again.
                if (lastPdfFilenamePrefix.Equals(pdfFilenamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lastPdfFilenamePrefix = pdfFilenamePrefix;

                try
                {
                    // Counts only successful files, because a failed file adds no time, so
                    // MaxCount limits successful runs.
                    int index = times.Count + 1;
                    var beginTime = sw.Elapsed;

                    await del(f, pageCount, resolutions);
                    var time = (sw.Elapsed - beginTime).TotalMilliseconds;

                    times.Add(time);
                    log.AppendLine($"PDF [{index}]: {time:000.0} ms [{f}]");

                    if (index >= MaxCount)
                    {
                        log.AppendLine($"Max reached ({MaxCount}). Stopping.");
                        break;
                    }
                }
                catch (Exception exc)
                {
                    // A failing file is logged and skipped; the loop goes on to the next path.
                    log.AppendLine($"PDF: ERROR: {exc.Message} [{f}]");
                }
                finally
                {
                    Log = log.ToString();
                }
            }
        }
        catch (Exception exc)
        {
            log.AppendLine($"ERROR: {exc}");
        }
        finally
        {
            var average = times.Count > 0 ? times.Average() : 0d;
            log.AppendLine($"AVERAGE TIME: {average:000.0} ms [{times.Count} times]");
            Log = log.ToString();
        }

        GC.Collect();
    }

    private Func<string, int, int[], Task> GetPdfRunStrategy(string strategy)
    {
        // Only the single character at index 38 of the strategy text selects the delegate; text
        // shorter than 39 characters makes Substring throw.
        var strategyIndex = strategy.Substring(38, 1);

        return strategyIndex switch 
        {
            "1" => RunPdf_MediaProvider,
            "2" => RunPdf_iTS_DynamicPdf,
            "3" => RunPdf_DynamicPdf,
            _ => throw new ArgumentException("unknown strategy: " + strategy),
        };
    }

    private async Task RunPdf_MediaProvider(string path, int pageCount, int[] resolutions)
    {
        var doc = MediaProvider.GetImageablePdfDocument(path);
        // The reference is held until the method returns; the braced block only groups the
        // statements.
        using var pdfDocRef = doc.HoldReference();
        {
            int numberOfPages = doc.GetPageCount();

            // Limits the page count to the pages the document has; page numbers start at 1.
            if (pageCount > numberOfPages)
                pageCount = numberOfPages;

            for (int pageNum = 1; pageNum <= pageCount; ++pageNum)
            {
                var page = MediaProvider.GetImageablePdfPage(doc, pageNum);

                foreach (var resolution in resolutions)
                {
                    // Each rendered image is disposed at once, so only the rendering work is timed
                    // and images do not pile up.
                    using var img = page.GetImage(new ImageParameters(page, resolution), maxVerticalResolution: resolution);
                }
            }

            await Task.Delay(100);
        }
    }

    private async Task RunPdf_iTS_DynamicPdf(string path, int pageCount, int[] resolutions)
    {
        // Opens the document for editing and reads its page count under a held reference; no pages
        // are rendered.
        var doc = MediaProvider.GetEditablePdfDocument(path);
        using var pdfDocRef = doc.HoldReference();
        {
            int numberOfPages = doc.GetPageCount();

            if (pageCount > numberOfPages)
                pageCount = numberOfPages;

            await Task.Delay(100);
        }
    }

    private async Task RunPdf_DynamicPdf(string path, int pageCount, int[] resolutions)
    {
        await Task.Delay(100);
    }

    #region Player (video playground)

    public IShowcasePlayerViewModel Player { get; }

    #region VideoPath

    string _videoPath = string.Empty;

    public string VideoPath
    {
        get => _videoPath;
        set => Notifier.SetProperty(ref _videoPath, value);
    }

    #endregion

    #region VideoStatus

    string _videoStatus = string.Empty;

    public string VideoStatus
    {
        get => _videoStatus;
        set => Notifier.SetProperty(ref _videoStatus, value);
    }

    #endregion

    public async Task PlayVideo()
    {
        var path = ResolveVideoPath();
        if (path is null)
        {
            VideoStatus = "No video found at '" + VideoPath + "'.";
            return;
        }

        // A folder input is replaced by the chosen file, so the box shows what is actually
        // playing.
        VideoPath = path;
        VideoStatus = string.Empty;

        var item = new OblaRo.Models.ShowcaseItem
        {
            Id = "playground",
            Kind = "Video",
            Title = System.IO.Path.GetFileName(path),
            MediaUri = path,
        };
        await Player.Open(item);
    }

    private string? ResolveVideoPath()
    {
        var input = VideoPath.Trim();

        // URLs are passed through without any check that they exist.
        if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return input;
        }

        if (System.IO.File.Exists(input))
            return input;

        // Picks the first .mp4 directly in the folder by name in ordinal, case-insensitive order;
        // null if there is none.
        if (ViewModelContext.FileManager.IsFolder(input))
            return System.IO.Directory
                .EnumerateFiles(input, "*.mp4", System.IO.SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

        return null;
    }

    #endregion

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // The case is held only long enough to read its documents folder; Path is reset to it each
        // time the view appears.
        if (OblaRoContext.Case.TryHold(out var @case))
        {
            using (@case)
            {
                Path = @case.CasePaths.DocumentsFolder;
            }
        }

        // default the video path to the local showcase folder the first time
        // the page is opened
        if (string.IsNullOrWhiteSpace(VideoPath))
        {
            VideoPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Projects",
                "OblaRo Showcase Content");
        }
    }

    protected override void OnViewDisappeared()
    {
        // The close task is not awaited; HandleFaulted deals with a failure.
        Player.Close().HandleFaulted();
    }

    protected override Task<bool> CanClose(object? parameter)
    {
        // don't cancel out if we are currently doing a PDF run
        if (IsPdfRunning)
            return Task.FromResult(false);

        return base.CanClose(parameter);
    }
}
