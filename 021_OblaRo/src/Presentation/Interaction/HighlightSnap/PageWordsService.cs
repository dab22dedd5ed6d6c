using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Extensions.Media;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;

namespace OblaRo.Presentation.Interaction.HighlightSnap
{
     /// <summary>
     /// The application's one page-word reader, shared by the stage and the
     /// operator window so the two never disagree about a page's words, and never
     /// read the same page twice. Registered in the application container: the
     /// runners and the window resolve the same instance.
     /// </summary>
     /// <remarks>
     /// <para>
     /// <b>Why one serial worker.</b> PDFium is not thread-safe, and a case may hold
     /// several PDFs (evidence files). Rendering and reading run on one dedicated
     /// background thread, one page at a time, so the reader cannot starve a play or
     /// a render, and PDFium is never called from two threads.
     /// </para>
     /// <para>
     /// Both asks are folded into one worker because a click on the operator window
     /// is <i>demand</i> while an auto-read on the stage is <i>prefetch</i>, and the
     /// two must never overlap: PDFium on two threads at once is undefined, and the
     /// prefetch would hold the thread while the click waited. So nothing runs until
     /// the ask has been quiet for a short debounce, and at most one page reads at a
     /// time across both. A newer ask replaces the older and pre-empts it at the next
     /// cancellation point, so a backlog cannot build.
     /// </para>
     /// <para>
     /// <b>The dealbreaker.</b> A slow machine must never slow a play. If a page's
     /// read costs more than <see cref="PageWordsOptions.CostCeiling"/>, the file is
     /// marked slow and will not be read again this session: Snap To on that file
     /// falls back to the whole page. The bound is on <i>reading</i>, not on showing
     /// a page that is already read, since reading is the only place cost lives.
     /// </para>
     /// <para>
     /// <b>Invalidation.</b> A result is keyed by the file's last-write time as well
     /// as its path and page, so replacing a media file invalidates its read without
     /// anything having to be told to watch the disk.
     /// </para>
     /// </remarks>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IPageWordsService))]
    public sealed class PageWordsService : IPageWordsService, IDisposable
    {
        /// <summary>
        /// The recognizer is held directly, not lazily: IsOcrAvailable and WarmUp consult it, and
        /// the worker thread warms it up as soon as it starts.
        /// </summary>
        private readonly IOcrEngine _engine;
        private readonly Lazy<IPdfTextExtractor> _textLayer;
        private readonly Lazy<IPdfRasterizer> _pdf;
        private readonly Lazy<IImageRasterizer> _images;
        private readonly Lazy<IHeicRasterizer> _heic;
        private readonly Lazy<ITiffRasterizer> _tiff;
        private readonly PageWordsOptions _options;
        private readonly TimeProvider _time;

        // The three fields _gate covers: _pending (the ask the worker picks up),
        // _current (the in-flight read, so a newer ask may cancel it), and _worker
        // (started lazily, so an application that never wants words runs no thread).
        private readonly object _gate = new();
        /// <summary>
        /// Cache index and recency list are kept in step under _gate: every key in _entries has
        /// exactly one node in _recency, with the most recently used node first.
        /// </summary>
        private readonly Dictionary<PageKey, LinkedListNode<Entry>> _entries = new();
        private readonly LinkedList<Entry> _recency = new();
        /// <summary>
        /// Paths compare without regard to case, so one file named in two spellings is marked slow
        /// once.
        /// </summary>
        private readonly HashSet<string> _slowFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts asks not yet taken; the worker drains it during the debounce, so many releases
        /// still end in one read.
        /// </summary>
        private readonly SemaphoreSlim _signal = new(0);
        private readonly CancellationTokenSource _disposed = new();
        /// <summary>
        /// Swapped with Interlocked, but Request only writes it under _gate while the worker takes
        /// it without the lock.
        /// </summary>
        private Pending? _pending;
        private CancellationTokenSource? _current;
        private Pending? _currentRequest;
        private Thread? _worker;

        // The asks not yet finished; WhenIdle() hands out _idle under _gate, since
        // _idle is replaced whenever a new ask arrives after the service was idle.
        private int _outstanding;
        /// <summary>
        /// Starts completed, so WhenIdle on a service that was never asked returns at once.
        /// </summary>
        private TaskCompletionSource _idle = CompletedIdle();

        public PageWordsService(
            IOcrEngine engine,
            Lazy<IPdfTextExtractor> textLayer,
            Lazy<IPdfRasterizer> pdf,
            Lazy<IImageRasterizer> images,
            Lazy<IHeicRasterizer> heic,
            Lazy<ITiffRasterizer> tiff,
            Lazy<IOblaRoContext> oblaRoContext)
            : this(engine, textLayer, pdf, images, heic, tiff, options: null, time: null)
        {
            // A closed case is the end of the case's pages.
            oblaRoContext.Value.AppMessenger.Register<CaseClosedMessage>(
                this,
                (_, _, _) =>
                {
                    // Drops results and the slow list but leaves a read in flight running, so that
                    // read's Publish may add one entry after the clear.
                    Clear();
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// The seam for options and a clock; a null for either falls back to default options and
        /// the system clock.
        /// </summary>
        internal PageWordsService(
            IOcrEngine engine,
            Lazy<IPdfTextExtractor> textLayer,
            Lazy<IPdfRasterizer> pdf,
            Lazy<IImageRasterizer> images,
            Lazy<IHeicRasterizer> heic,
            Lazy<ITiffRasterizer> tiff,
            PageWordsOptions? options,
            TimeProvider? time)
        {
            _engine = engine;
            _textLayer = textLayer;
            _pdf = pdf;
            _images = images;
            _heic = heic;
            _tiff = tiff;
            _options = options ?? new PageWordsOptions();
            _time = time ?? TimeProvider.System;
        }

        /// <inheritdoc/>
        public event EventHandler<PageWordsChangedEventArgs>? Changed;

        /// <inheritdoc/>
        public bool IsOcrAvailable => _engine.IsAvailable;

        /// <inheritdoc/>
        public string? OcrUnavailableReason => _engine.UnavailableReason;

        /// <inheritdoc/>
        public Task WhenIdle()
        {
            lock (_gate) return _idle.Task;
        }

        /// <inheritdoc/>
        public void Request(MediaDescriptor.Image page, HighlightSnapSource source)
        {
            // After disposal nothing is counted or signalled, so _outstanding cannot rise with no
            // worker left to bring it back down.
            if (_disposed.IsCancellationRequested) return;
            lock (_gate)
            {
                // A fresh source only when the last went idle, so callers already waiting on an
                // unfinished one keep that task.
                if (_idle.Task.IsCompleted)
                {
                    // Continuations run asynchronously so the worker, which completes this under
                    // _gate, never runs a waiter's code inside the lock.
                    _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                _outstanding++;

                // A newer ask replaces the older one that has not begun, so a held
                // finger cannot fill the queue with thumbnails nobody is waiting on.
                if (Interlocked.Exchange(ref _pending, new Pending(page, source)) is not null)
                {
                    // The replaced ask will never be served, so its count is handed over to the
                    // new one: two quick asks leave _outstanding at 1, not 2.
                    _outstanding--;
                }

                // And it pre-empts the one running, at PDFium's next cancellation
                // point, if the new ask is a different page: a reader dragging over
                // twenty thumbnails reads one. The in-flight page itself is kept -
                // the reader reaches it again the instant the finger comes to rest.
                var current = _currentRequest;
                // A repeat ask for the page already reading does not cancel it; cancelling would
                // throw away work for the same answer.
                if (current is null || !SamePage(current.Page, page))
                {
                    _current?.Cancel();
                }

                if (_worker is null)
                {
                    _worker = StartWorker();
                }
            }
            // Released outside the lock, one release per ask; a release after Dispose only wakes a
            // worker that is about to stop.
            _signal.Release();
        }

        /// <inheritdoc/>
        public bool TryGet(MediaDescriptor.Image page, out PageWords? words)
        {
            lock (_gate)
            {
                // An entry with no words, such as Reading or Unavailable, counts as a miss here,
                // though GetStatus still reports it.
                if (_entries.TryGetValue(KeyOf(page), out var node) && node.Value.Words is { } read)
                {
                    Touch(node);
                    words = read;
                    return true;
                }
            }
            words = null;
            return false;
        }

        /// <inheritdoc/>
        public PageWordsStatus GetStatus(MediaDescriptor.Image page)
        {
            lock (_gate)
            {
                // The status is whatever was last published for path and page, whatever the file's
                // write time; only Serve checks freshness.
                return _entries.TryGetValue(KeyOf(page), out var node) ? node.Value.Status : PageWordsStatus.NotRequested;
            }
        }

        /// <inheritdoc/>
        public void Clear()
        {
            lock (_gate)
            {
                _entries.Clear();
                _recency.Clear();
                _slowFiles.Clear();
            }
            // The slow list too: a file that was too slow this presentation is
            // entitled to another chance in the next.
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Cancelled before the lock so a concurrent Request already sees the disposed flag;
            // the release wakes a worker parked in Wait.
            _disposed.Cancel();
            lock (_gate) _current?.Cancel();
            _signal.Release();
            // The background thread is not joined: one page's read may be mid-
            // flight, and waiting for it would block the disposer on work whose
            // answer is unwanted.
        }

        private Thread StartWorker()
        {
            var thread = new Thread(Run)
            {
                Name = "Highlight snap page reader",
                IsBackground = true,
                Priority = _options.WorkerPriority
            };
            thread.Start();
            return thread;
        }

        private void Run()
        {
            var ct = _disposed.Token;
            try
            {
                // Warm the engine before the first word is asked for, so its
                // start-up is paid in the background rather than under the first
                // Snap To. A cancellation or a failure loses only the head start.
                WarmUp(ct);

                while (!ct.IsCancellationRequested)
                {
                    // Both waits take the disposal token, so Dispose ends the loop through the
                    // outer OperationCanceledException handler.
                    _signal.Wait(ct);
                    // The debounce: an ask is taken only once this long has passed
                    // since the last one, so a burst reads once, for its final page.
                    while (_signal.Wait(_options.Debounce, ct))
                    {
                    }

                    var request = Interlocked.Exchange(ref _pending, null);
                    // A null here means the signals were for an ask already taken; nothing is
                    // counted, because only a taken ask is decremented.
                    if (request is null) continue;

                    CancellationTokenSource read;
                    lock (_gate)
                    {
                        // Linked to disposal so either a newer ask or Dispose stops this read
                        // through one token.
                        read = _current = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        _currentRequest = request;
                    }
                    try
                    {
                        Serve(request, read.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A newer ask pre-empted this one at a cancellation point. It
                        // wrote nothing, so the page simply reads again when asked.
                    }
                    catch (Exception ex)
                    {
                        // An engine fault must not kill the reader: the pages still
                        // to come would then never read. Publish unavailable so the
                        // UI stops waiting on this page.
                        Log.Warning(
                            $"Reading the words of {request.Page.Path} page {request.Page.PageNumber} failed.",
                            LogAspect.HighlightSnap,
                            ex.ToString());
                        // MinValue for the write time, since the file may not have been read;
                        // TryGet skips this entry because it has no words.
                        Publish(request.Page, DateTime.MinValue, PageWordsStatus.Unavailable(ex.Message), words: null);
                    }
                    finally
                    {
                        lock (_gate)
                        {
                            // A newer read may have replaced _current already; only the owner
                            // clears it, and the source is disposed either way.
                            if (ReferenceEquals(_current, read))
                            {
                                _current = null;
                                _currentRequest = null;
                            }
                            read.Dispose();
                            // Exactly one decrement per ask taken, matching the increment Request
                            // kept for it.
                            if (--_outstanding == 0) _idle.TrySetResult();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Disposed while waiting for an ask.
            }

            // No further read can occur after cancellation: leave no waiter
            // blocked on an idle that can only come from a page being read now.
            lock (_gate) _idle.TrySetResult();
        }

        private void Serve(Pending request, CancellationToken ct)
        {
            var page = request.Page;
            var key = KeyOf(page);
            // Checked first so a missing file gives a clear reason instead of an I/O exception
            // from a reader.
            if (!File.Exists(page.Path))
            {
                Publish(page, DateTime.MinValue, PageWordsStatus.Unavailable("The file is not on disk."), words: null);
                return;
            }
            // Part of the freshness check: a cached read whose write time differs from the file is
            // treated as absent and the page is read again.
            var writeTime = File.GetLastWriteTimeUtc(page.Path);

            PageWordsStatus? cached = null;
            var slow = false;
            lock (_gate)
            {
                // A cache hit is honoured even for a file now on the slow list, since reading it
                // costs nothing more.
                if (_entries.TryGetValue(key, out var node) && node.Value.Words is not null
                    && node.Value.WriteTimeUtc == writeTime)
                {
                    Touch(node);
                    cached = node.Value.Status;
                }
                if (cached is null && _slowFiles.Contains(page.Path))
                {
                    slow = true;
                }
            }
            if (slow)
            {
                Publish(page, writeTime, PageWordsStatus.Unavailable(
                    "Reading this file takes too long on this machine."), words: null);
                return;
            }
            if (cached is not null)
            {
                // A hit still raises Changed, so whoever asked hears an answer without a second
                // round trip through Publish.
                Changed?.Invoke(this, new PageWordsChangedEventArgs(page, cached));
                return;
            }

            // Reading is published before any work so the UI can show progress; a pre-emption
            // afterwards leaves that status in place until the next ask.
            Publish(page, writeTime, PageWordsStatus.Reading, words: null);
            ct.ThrowIfCancellationRequested();

            var isPdf = page.IsPdf();
            var reasons = new List<string>();
            PageWords? read = null;

            // Both sources are always tried in the chosen order; the second runs only if the first
            // produced nothing.
            var order = request.Source == HighlightSnapSource.PreferTextLayer
                ? new[] { PageWordsSource.TextLayer, PageWordsSource.Ocr }
                : new[] { PageWordsSource.Ocr, PageWordsSource.TextLayer };

            foreach (var source in order)
            {
                if (read is not null) break;
                try
                {
                    read = source == PageWordsSource.TextLayer
                        ? isPdf ? ReadTextLayer(page, reasons) : null
                        : ReadByOcr(page, isPdf, reasons, ct);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown past the general catch so a pre-emption is not logged and recorded
                    // as a source failure.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(
                        $"The {source} source failed on {page.Path} page {page.PageNumber}.",
                        LogAspect.HighlightSnap,
                        ex.ToString());
                    reasons.Add(ex.Message);
                }
                ct.ThrowIfCancellationRequested();
            }

            if (read is null)
            {
                // Reasons accumulate from every source tried, so the message tells why each gave
                // up.
                var reason = reasons.Count > 0 ? string.Join(" ", reasons) : "The page has no readable text.";
                Publish(page, writeTime, PageWordsStatus.Unavailable(reason), words: null);
                return;
            }

            Log.Info(
                $"Snap To read {page.Path} page {page.PageNumber}: {read.WordCount} words on {read.Lines.Count} lines from {read.Source}" +
                    (reasons.Count > 0 ? " (after: " + string.Join(" ", reasons) + ")" : ""),
                LogAspect.HighlightSnap);
            Publish(page, writeTime, PageWordsStatus.Ready(read), read);
        }

        private PageWords? ReadTextLayer(MediaDescriptor.Image page, List<string> reasons)
        {
            using var stream = File.OpenRead(page.Path);
            using var text = _textLayer.Value.Open(stream);
            var extracted = text.GetPage(page.PageNumber);
            // A layer with words can still be rejected when too many glyphs do not map to text.
            if (!PdfTextSufficiency.IsSufficient(extracted.Words, extracted.UnmappedGlyphs))
            {
                reasons.Add(extracted.Words.Count == 0
                    ? "The page has no text layer."
                    : "The page's text layer is not usable.");
                return null;
            }
            return PageWords.FromTextLayer(extracted);
        }

        private void WarmUp(CancellationToken ct)
        {
            if (!_engine.IsAvailable) return;
            var started = _time.GetTimestamp();
            try
            {
                _engine.WarmUp(ct);
                Log.Info(
                    $"Text recognition warmed up in {_time.GetElapsedTime(started).TotalSeconds:0.0} s.",
                    LogAspect.HighlightSnap);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Warning(
                    "Text recognition could not be warmed up; the first page will pay its start-up cost.",
                    LogAspect.HighlightSnap,
                    ex.ToString());
            }
        }

        private PageWords? ReadByOcr(MediaDescriptor.Image page, bool isPdf, List<string> reasons, CancellationToken ct)
        {
            if (!_engine.IsAvailable)
            {
                reasons.Add(_engine.UnavailableReason ?? "No text recognition engine is available.");
                return null;
            }

            var started = _time.GetTimestamp();
            // The image is disposed when the method ends, once the recognizer has finished with
            // it.
            using var image = isPdf ? RasterizePdfPage(page) : PageRasterizing.RasterizeImage(PickImageRasterizer(page), page.Path);
            ct.ThrowIfCancellationRequested();
            var result = _engine.Recognize(image, ct);
            // Cost covers rasterizing and recognizing together, so a slow decode counts against
            // the ceiling too.
            var cost = _time.GetElapsedTime(started);
            if (cost > _options.CostCeiling)
            {
                Log.Warning(
                    $"Reading {page.Path} page {page.PageNumber} took {cost.TotalSeconds:0.0} s; the file will not be read again this session.",
                    LogAspect.HighlightSnap,
                    null);
                // The file is marked slow but this page's words are still returned and cached;
                // only later reads of the file are refused.
                lock (_gate) _slowFiles.Add(page.Path);
            }
            return PageWords.FromOcr(result);
        }

        private Raster RasterizePdfPage(MediaDescriptor.Image page)
        {
            // One document open per read, released before the next is taken: the
            // worker is serial and the session is disposed inside the call, so the
            // footprint is one decoded page at a time.
            var pdf = _pdf.Value;
            using var session = pdf.BeginSession(page.Path);
            return PageRasterizing.RasterizePage(pdf, session, page.PageNumber, _options.Dpi);
        }

        private IImageRasterizer PickImageRasterizer(MediaDescriptor.Image page)
        {
            if (page.IsHeic()) return _heic.Value;
            if (page.IsTiff()) return _tiff.Value;
            return _images.Value;
        }

        private void Publish(MediaDescriptor.Image page, DateTime writeTime, PageWordsStatus status, PageWords? words)
        {
            var key = KeyOf(page);
            lock (_gate)
            {
                // A re-published key replaces its old node, keeping one node per key.
                if (_entries.TryGetValue(key, out var existing)) _recency.Remove(existing);
                var node = _recency.AddFirst(new Entry(key, writeTime, status, words));
                _entries[key] = node;
                // Evicts from the least recently used end until the count fits CacheSize.
                while (_recency.Count > _options.CacheSize)
                {
                    var last = _recency.Last;
                    if (last is null) break;
                    _entries.Remove(last.Value.Key);
                    _recency.RemoveLast();
                }
            }
            // Raised outside the lock and on the worker thread, so a handler that calls back into
            // the service cannot deadlock, but must marshal to the UI itself.
            Changed?.Invoke(this, new PageWordsChangedEventArgs(page, status));
        }

        private void Touch(LinkedListNode<Entry> node)
        {
            // Callers hold _gate; LinkedList is not thread-safe.
            if (!ReferenceEquals(_recency.First, node))
            {
                _recency.Remove(node);
                _recency.AddFirst(node);
            }
        }

        private static PageKey KeyOf(MediaDescriptor.Image page) => new(page.Path, page.PageNumber);

        // MediaDescriptor is a record, and its value equality is deliberately not
        // used for identity: only the path and the page number decide whether two
        // descriptors name the same page.
        private static bool SamePage(MediaDescriptor.Image a, MediaDescriptor.Image b)
            => KeyOf(a) == KeyOf(b);

        private static TaskCompletionSource CompletedIdle()
        {
            // Same asynchronous-continuation rule as the sources Request creates, so every _idle
            // behaves alike.
            var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            source.SetResult();
            return source;
        }

        private readonly record struct PageKey(string Path, int PageNumber);

        private sealed record Entry(PageKey Key, DateTime WriteTimeUtc, PageWordsStatus Status, PageWords? Words);

        private sealed record Pending(MediaDescriptor.Image Page, HighlightSnapSource Source);
    }
}
