/*
 * Turns case records and file paths into document, image and audiovisual objects through injected
 * factories, and builds canvas drawings from them. Three caches sit behind this: PdfCache holds
 * imageable PDF documents by prepared path, MediaCache shares media for Document, Page and
 * Treatment records, and PrefetchCache keeps fully loaded drawings. GetMediaDrawings holds the
 * case, reads every record set through one repository read, then builds drawings concurrently and
 * loads their sources. PrefetchMediaDrawings cancels any earlier prefetch before filling
 * PrefetchCache, which GetMediaDrawings can reuse. The presentation setting sizes both
 * drawing-related caches, and a case-closed message clears all three.
 */
#nullable enable

namespace OblaRo.Media;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Collections;
using Commands;
using Data;
using Drawing;
using Extensions;
using Graphics;
using Graphics.Media;
using Messaging;
using Models;
using Services;
using Spatial;
using Threading;
using ViewModels.Presentation;

/// <summary>
/// Provides media I/O functionality for the application.
/// </summary>
public abstract class MediaProvider : ServiceBase, IMediaProvider, ITextMetricsProvider, IDocumentProvider, IAudiovisualProvider, IDrawingProvider
{
    /// <summary>
    /// These three services are resolved only when the matching protected property is first read,
    /// not in the constructor.
    /// </summary>
    private readonly Lazy<IMediaContext> _mediaContext;
    private readonly Lazy<INavigationService> _navigationService;
    private readonly Lazy<ICommandManager> _commandManager;
    private readonly Func<string, ITiffPage> _tiffPageFactory;
    private readonly Func<IPdfDocument, int, IEditablePdfPage> _editablePdfPageFactory;
    private readonly Func<IPdfDocument, int, IImageablePdfPage> _imageablePdfPageFactory;
    private readonly Func<string, IEditablePdfDocument> _editablePdfDocumentFactory;
    private readonly Func<string, IImageablePdfDocument> _imageablePdfDocumentFactory;
    private readonly Func<string, IWordDocument> _wordDocumentFactory;
    private readonly Func<string, IImageFile> _imageFileFactory;
    private readonly Func<string, IAudiovisualFile> _audioVisualFileFactory;
    private readonly Func<IImageParameters, IImageMedia> _imageFactory;
    private readonly Func<IAudiovisualParameters, IAudiovisualMedia> _audiovisualMediaFactory;
    private readonly Func<IAudiovisualSessionPlayer> _playerFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="MediaProvider"/> class.
    /// </summary>
    protected MediaProvider(
        Func<string, ITiffPage> tiffPageFactory,
        Func<IPdfDocument, int, IEditablePdfPage> editablePdfPageFactory,
        Func<IPdfDocument, int, IImageablePdfPage> imageablePdfPageFactory,
        Func<string, IEditablePdfDocument> editablePdfDocumentFactory,
        Func<string, IImageablePdfDocument> imageablePdfDocumentFactory,
        Func<string, IWordDocument> wordDocumentFactory,
        Func<string, IAudiovisualFile> audioVisualFileFactory,
        Func<string, IImageFile> imageFileFactory,
        Func<IImageParameters, IImageMedia> imageFactory,
        Func<IAudiovisualParameters, IAudiovisualMedia> audiovisualMediaFactory,
        Func<IAudiovisualSessionPlayer> playerFactory,
        IWorkList workList,
        Lazy<INavigationService> navigationService,
        Lazy<ICommandManager> commandManager,
        Lazy<IMediaContext> mediaContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        _mediaContext = mediaContext;
        _navigationService = navigationService;
        _commandManager = commandManager;
        // Prefetch tokens come from this operation, so a newer prefetch request can cancel an
        // older one still running.
        PrefetchMediaOp = new WorkOperation("Preload media", workList);
        MediaCache = new MediaCache(OblaRoContext.FileManager);
        _playerFactory = playerFactory;
        _tiffPageFactory = tiffPageFactory;
        _editablePdfPageFactory = editablePdfPageFactory;
        _imageablePdfPageFactory = imageablePdfPageFactory;
        _editablePdfDocumentFactory = editablePdfDocumentFactory;
        _imageablePdfDocumentFactory = imageablePdfDocumentFactory;
        _wordDocumentFactory = wordDocumentFactory;
        _imageFileFactory = imageFileFactory;
        _imageFactory = imageFactory;
        _audioVisualFileFactory = audioVisualFileFactory;
        _audiovisualMediaFactory = audiovisualMediaFactory;

        // Runs before the settings handler is attached, so both caches start with the current
        // setting value.
        UpdateCacheSize();

        // Later changes to the prefetch cache count resize the caches through
        // HandlePresentationSettingPropertyChanged.
        OblaRoContext.AppSettings.Presentation.PropertyChanged += HandlePresentationSettingPropertyChanged;
        // Closing a case empties every cache, so no media from the old case is handed out later.
        OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
    }

    /// <summary>
    /// PrefetchCache maps record sets to loaded drawings, MediaCache maps record sets to media, and
    /// PdfCache maps prepared paths to imageable PDF documents.
    /// </summary>
    private MediaDrawingCache PrefetchCache { get; } = new();
    private MediaCache MediaCache { get; }
    private PdfDocumentCache PdfCache { get; } = new();

    protected IMediaContext MediaContext => _mediaContext.Value;
    protected INavigationService NavigationService => _navigationService.Value;
    protected ICommandManager CommandManager => _commandManager.Value;
    protected WorkOperation PrefetchMediaOp { get; }

    /// <inheritdoc/>
    public abstract IAudiovisualEncoder GetAudiovisualEncoder();

    /// <inheritdoc/>
    public abstract IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher);

    /// <inheritdoc/>
    public abstract IWaveformProvider GetWaveformProvider();

    /// <inheritdoc/>
    public abstract TextMetrics GetTextMetrics(string text, ITextFormat format);

    /// <inheritdoc/>
    public abstract object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

    /// <inheritdoc/>
    public IAudiovisualSessionPlayer CreatePlayer()
    {
        return _playerFactory();
    }

    /// <inheritdoc/>
    public virtual void WarmupPlayback()
    {
        // Default base implementation is a no-op; platform-specific media providers
        // may override this to perform expensive static/native interop initialization eagerly.
    }

    #region Documents

    /// <inheritdoc/>
    public IWordDocument GetWordDocument(string path)
    {
        return _wordDocumentFactory(path);
    }

    /// <inheritdoc/>
    public IImageablePdfDocument GetImageablePdfDocument(string path, bool doNotCache = false)
    {
        // With doNotCache set, the cache is skipped and the path is passed to the factory without
        // preparation.
        if (!doNotCache)
        {
            try
            {
                // Preparing first makes the cache key the prepared form of the path, the same form
                // GetImageableFile passes in.
                path = OblaRoContext.FileManager.PreparePath(path);
                // A null from the cache becomes an ArgumentException; a LockTimeoutException is
                // swallowed below and falls through to an uncached document for the prepared path.
                return PdfCache.FindOrAdd(path, CreateImageablePdfDocument) ?? throw new ArgumentException("Failed to return PDF document.");
            }
            catch (LockTimeoutException)
            { }
        }

        return CreateImageablePdfDocument(path);
    }

    /// <inheritdoc/>
    public IEditablePdfDocument GetEditablePdfDocument(string path, bool doNotCache = false)
    {
        // doNotCache has no effect here; every call builds a new editable document.
        return _editablePdfDocumentFactory(path);
    }

    /// <inheritdoc/>
    public IEditablePdfPage GetEditablePdfPage(string path, int pageNumber)
    {
        // Builds a new editable document for the path on each call, then asks the page factory for
        // the page.
        return _editablePdfPageFactory(GetEditablePdfDocument(path), pageNumber);
    }

    /// <inheritdoc/>
    public IEditablePdfPage GetEditablePdfPage(IEditablePdfDocument document, int pageNumber)
    {
        return _editablePdfPageFactory(document, pageNumber);
    }

    /// <inheritdoc/>
    public IImageablePdfPage GetImageablePdfPage(string path, int pageNumber)
    {
        // Goes through GetImageablePdfDocument with caching on, so pages from one path normally
        // share a cached document.
        return CreateImageablePdfPage(path, pageNumber);
    }

    /// <inheritdoc/>
    public IImageablePdfPage GetImageablePdfPage(IImageablePdfDocument document, int pageNumber)
    {
        return CreateImageablePdfPage(document, pageNumber);
    }

    private IImageablePdfDocument CreateImageablePdfDocument(string path)
    {
        return _imageablePdfDocumentFactory(path);
    }

    private IImageablePdfPage CreateImageablePdfPage(IImageablePdfDocument document, int pageNumber)
    {
        return _imageablePdfPageFactory(document, pageNumber);
    }

    private IImageablePdfPage CreateImageablePdfPage(string path, int pageNumber)
    {
        // Caching is left on, so this reuses PdfCache unless the cache lock times out.
        return CreateImageablePdfPage(GetImageablePdfDocument(path), pageNumber);
    }

    #endregion // Documents

    #region Images

    /// <inheritdoc/>
    public ITiffPage GetTiffPage(string path)
    {
        return _tiffPageFactory(path);
    }
    /// <inheritdoc/>
    public IImageFile GetImageFile(string path)
    {
        return _imageFileFactory(path);
    }

    /// <inheritdoc/>
    public IAudiovisualFile GetAudiovisualFile(string path)
    {
        return _audioVisualFileFactory(path);
    }

    /// <inheritdoc/>
    public IImageableFile GetImageableFile(Page page)
    {
        // Holding the case keeps it open while the path is resolved; the using block releases the
        // hold on every exit, including the throws below.
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
        {
            throw new CaseNotAvailableException();
        }

        using (caseContext)
        {
            // Prefer the engineered/media copy when it exists; fall back to the derived file otherwise.
            if (!page.TryFindExistingMediaPath(out var path))
            {
                path = page.GetAbsoluteFilePath();
            }

            // The prepared path is what the type checks and the PDF cache see.
            path = OblaRoContext.FileManager.PreparePath(path);

            // PDF is tested first, then TIFF, then other images; a path matching none throws with
            // only the file name in the message.
            if (OblaRoContext.FileManager.IsPdfPath(path))
            {
                // The page number is used only for PDFs, where one file holds many pages.
                var pageNumber = page.GetPageNumberInFile();
                return GetImageablePdfPage(path, pageNumber);
            }
            else if (OblaRoContext.FileManager.IsTiffPath(path))
            {
                return GetTiffPage(path);
            }
            else if (OblaRoContext.FileManager.IsImagePath(path))
            {
                return GetImageFile(path);
            }

            throw new ArgumentException($"Unknown image file type: {Path.GetFileName(path)}", nameof(page));
        }
    }

    /// <inheritdoc/>
    public IStampableFile GetStampableFile(Page page)
    {
        // Same resolution as GetImageableFile, except PDF pages come back as editable pages built
        // on an uncached document.
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
        {
            throw new CaseNotAvailableException();
        }

        using (caseContext)
        {
            // Prefer the engineered/media copy when it exists; fall back to the derived file otherwise.
            if (!page.TryFindExistingMediaPath(out var path))
            {
                path = page.GetAbsoluteFilePath();
            }

            path = OblaRoContext.FileManager.PreparePath(path);

            // Branch order mirrors GetImageableFile: PDF, then TIFF, then other images.
            if (OblaRoContext.FileManager.IsPdfPath(path))
            {
                var pageNumber = page.GetPageNumberInFile();
                return GetEditablePdfPage(path, pageNumber);
            }
            else if (OblaRoContext.FileManager.IsTiffPath(path))
            {
                return GetTiffPage(path);
            }
            else if (OblaRoContext.FileManager.IsImagePath(path))
            {
                return GetImageFile(path);
            }

            // Reached when the prepared path matches none of the three file types.
            throw new ArgumentException($"Unknown image file type: {Path.GetFileName(path)}", nameof(page));
        }
    }

    #endregion // Images

    #region Media

    /// <inheritdoc/>
    public IMedia CreateMedia(IMediaParameters parameters)
    {
        // Image parameters are checked before audiovisual ones, so an object implementing both
        // becomes an image.
        Guard.IsNotNull(parameters, nameof(parameters));
        return parameters switch
        {
            IImageParameters iParameters => CreateImage(iParameters),
            IAudiovisualParameters aParameters => CreateAudiovisual(aParameters),
            _ => throw new ArgumentException("Cannot create media from parameters of type " + parameters.GetType().Name, nameof(parameters))
        };
    }

    /// <inheritdoc/>
    public IImageMedia CreateImage(IImageParameters parameters)
    {
        return _imageFactory(parameters);
    }

    /// <inheritdoc/>
    public IAudiovisualMedia CreateAudiovisual(IAudiovisualParameters parameters)
    {
        return _audiovisualMediaFactory(parameters);
    }

    /// <inheritdoc/>
    public Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawings(
        IReadOnlyArray<IRecord> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        CancellationToken token = default)
    {
        // Cancellation here yields an empty list instead of an exception.
        return GetMediaDrawings(records, doNotRemoveFromCache, canvasContext, false, token);
    }

    /// <inheritdoc/>
    public Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawingsOrThrowIfCancelled(
        IReadOnlyArray<IRecord> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        CancellationToken token = default)
    {
        // Identical to the overload above except that cancellation propagates as an exception.
        return GetMediaDrawings(records, doNotRemoveFromCache, canvasContext, true, token);
    }

    private async Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawings(
        IReadOnlyArray<IRecord> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        bool throwIfCancelled,
        CancellationToken token)
    {
        // Returned to the caller; it ends up either holding every drawing or empty.
        var media = new ReferenceHoldingList<MediaDrawing>();

        // With no open case the caller gets an empty list rather than an exception.
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return media;
        }

        using (caseContext)
        {
            // One task per record; each produces its own list of drawings for that record's sets.
            var taskList = new List<Task<ReferenceHoldingList<MediaDrawing>>>(records.Count);
            // Set only after every step succeeds; the finally block uses it to decide whether to
            // empty the result.
            var didComplete = false;
            try
            {
                var sets = new List<IReadOnlyArray<MediaRecordSet>>();
                using (var roRepo = await caseContext.Repository.OpenRead(token))
                {
                    // We open the repo only once to avoid DB lock contention.
                    // Ensure all record sets are read before media processing begins.
                    foreach (var record in records)
                    {
                        token.ThrowIfCancellationRequested();
                        // A record without drawing content contributes an empty array, so sets
                        // keeps one entry per record.
                        sets.Add(await GetMediaDrawingRecordsInternal(record, roRepo));
                    }
                }

                foreach (var set in sets)
                {
                    token.ThrowIfCancellationRequested();

                    // Start all the tasks before waiting for any.
                    var task = GetMediaDrawingsInternal(set, doNotRemoveFromCache, canvasContext, token);
                    // Tasks are only collected here and awaited together below, so drawings for
                    // all records are built concurrently.
                    taskList.Add(task);
                }

                token.ThrowIfCancellationRequested();

                // Wait for cancellable tasks to cleanly exit before returning
                var list = await Task.WhenAll(taskList);
                // Joins the read-only views of every per-record list into one array for the result
                // list.
                var composite = new CompositeReadOnlyArray<MediaDrawing>(list.SelectToArray(l => l.ReadOnly), true);
                // The result list takes its items here, before the per-record lists are cleared in
                // the finally block.
                media.SetItems(composite, token);

                // Always give cancellation a chance to stop us
                token.ThrowIfCancellationRequested();

                // Sources load only after every drawing exists, in one call over the whole result.
                await media.ReadOnly.LoadSources(canvasContext, token);

                // Always give the cancellation a chance to stop us
                if (throwIfCancelled)
                {
                    // Only the throwing variant checks again after loading; the other treats a
                    // completed load as success.
                    token.ThrowIfCancellationRequested();
                }

                // Reached only after all drawings were built and their sources loaded.
                didComplete = true;
            }
            catch (OperationCanceledException) when (!throwIfCancelled)
            {
                // We don't want to throw here, but rather return partial results.
            }
            finally
            {
                // Dispose of our reference to media in the task lists.
                foreach (var task in taskList)
                {
                    // Every per-record list is cleared whether or not the method completed; a
                    // TaskCanceledException from one task is swallowed so the remaining lists are
                    // still cleared.
                    try
                    {
                        (await task).Clear();
                    }
                    catch (TaskCanceledException)
                    { }
                }

                // If this task didn't complete, don't leave elements in the output set.
                if (!didComplete)
                {
                    // With throwIfCancelled false, a cancellation caught above lands here and the
                    // caller receives an empty list.
                    media.Clear();
                }
            }

            return media;
        }
    }

    #endregion // Media

    #region Cache

    /// <inheritdoc/>
    public void ClearCache()
    {
        // Called on case close and on demand; all three caches are emptied together.
        PdfCache.Clear();
        PrefetchCache.Clear();
        MediaCache.Clear();
    }

    /// <inheritdoc/>
    public Task PrefetchMediaDrawings(IMediaRecord media, ICanvasContext canvasContext)
    {
        // Prefetches only the media itself, not its siblings.
        return PrefetchMediaDrawings(media, PrefetchMode.Self, canvasContext);
    }

    /// <inheritdoc/>
    public async Task PrefetchMediaDrawings(IMediaRecord media, PrefetchMode mode, ICanvasContext canvasContext)
    {
        // Prefetch is best-effort: with no open case it simply does nothing.
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Record sets come from a single repository read before any filtering.
            var originalRecords = await caseContext.Repository.Read(r => MediaRecordSet.Create(media, r));
            // IsCacheable requires a presentation canvas, so prefetch for any other canvas stops
            // at the count check below.
            var records = originalRecords.Where(m => IsCacheable(m, canvasContext)).ToReadOnly();
            if (records.Count == 0)
            {
                return;
            }

            // Creating the token with cancelPrior cancels any prefetch still running, so only the
            // latest request keeps loading. A request with nothing cacheable has already returned
            // above and leaves the earlier prefetch running.
            var token = PrefetchMediaOp.CreateToken(cancelPrior: true);
            try
            {
                // Between records the loop returns quietly once cancelled; inside PrefetchInternal
                // the same cancellation surfaces as an exception instead.
                await token.Run(async t => {
                    foreach (var record in records)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        await PrefetchInternal(record, mode, canvasContext, caseContext, t.CancellationToken);
                    }
                });
            }
            finally
            {
                // Disposing the token ends this request's claim on the prefetch operation.
                token?.Dispose();
            }
        }
    }

    /// <summary>
    /// Fills PrefetchCache for one record; record sets already cached are skipped, so repeated
    /// prefetches of the same record build nothing new.
    /// </summary>
    protected async Task PrefetchContent(IMediaRecord record, ICanvasContext canvasContext, IRepositoryReadContext repo, CancellationToken token)
    {
        if (!HasDrawingContent(record))
        {
            return;
        }

        token.ThrowIfCancellationRequested();

        var sets = await MediaRecordSet.Create(record, repo);
        var errors = new List<Exception>();
        // Drawings are prepared at double enhancement when the canvas expects enhancement, for
        // example pan-and-scan, and at 1 otherwise.
        var enhancement = canvasContext.IsMediaEnhancementLikely() ? 2f : 1f;
        foreach (var m in sets)
        {
            if (PrefetchCache.Find(m) is not null)
            {
                continue;
            }

            var drawing = CreateMediaDrawing(m, canvasContext, enhancement);
            // Skips the set when no drawing was returned.
            if (drawing is null)
            {
                continue;
            }

            try
            {
                // The references need to be transferred to the cache.
                await drawing.DoWithReferences(async d => {
                    await d.EnhanceChecked(canvasContext, token: token);
                    await d.LoadSources(canvasContext, token);

                    PrefetchCache.FindOrAdd(m, _ => drawing);
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole prefetch at once instead of being collected with
                // other errors.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are collected so the remaining record sets still get prefetched.
                errors.Add(ex);
            }
        }

        if (errors.Count > 0)
        {
            // All per-set failures surface together once every set has been tried.
            throw new AggregateException(errors);
        }
    }

    /// <summary>
    /// Preloads all the media required for display.
    /// </summary>
    protected async Task PrefetchInternal(MediaRecordSet record, PrefetchMode mode, ICanvasContext canvasContext, ICaseContext caseContext, CancellationToken token)
    {
        var media = record.MediaRecord;
        // Nothing to prefetch for PrefetchMode.None, a set without a media record, or media
        // without drawing content.
        if ((mode == PrefetchMode.None) || // No prefetch mode
            (media is null) ||
            (!HasDrawingContent(media)))
        {
            return;
        }

        token.ThrowIfCancellationRequested();

        var toPrefetch = new List<IMediaRecord>();
        // Modes are flags and combine; for example NextSibling|Self on a child record queues the
        // next sibling, then the record itself.
        bool prefetchNext = mode.HasFlag(PrefetchMode.NextSibling);
        bool prefetchPrevious = mode.HasFlag(PrefetchMode.PreviousSibling);
        bool prefetchSelf = mode.HasFlag(PrefetchMode.Self);
        // One read context serves every sibling lookup and every content prefetch below; it stays
        // open until all of them finish.
        using (var repo = await caseContext.Repository.OpenRead(token))
        {
            // Sibling lookups need the referring record to be a child; otherwise only the
            // next-segment case below applies.
            if ((prefetchPrevious || prefetchNext) &&
                record.ReferringRecord is IChildRecord child)
            {
                token.ThrowIfCancellationRequested();

                if (prefetchNext &&
                    await child.GetNextSibling(repo) is IMediaRecord next)
                {
                    toPrefetch.Add(next);
                }

                token.ThrowIfCancellationRequested();

                if (prefetchPrevious &&
                    await child.GetPreviousSibling(repo) is IMediaRecord previous)
                {
                    toPrefetch.Add(previous);
                }
            }
            else if (prefetchNext)
            {
                // For a file-level record with more than one child, the child at index 1 stands in
                // as the next item.
                if (record.ReferringRecord is IL1MediaWithFile mediaFile &&
                    mediaFile.ChildCount > 1)
                {
                    token.ThrowIfCancellationRequested();

                    // We ask for the second segment in dual mode.
                    // We're not yet guaranteed that there will be more clips in a file,
                    // but we enqueue a pre-fetch request to get it when/if it is needed.
                    if (await mediaFile.GetChildAt(1, repo) is IMediaRecord toOffer)
                    {
                        toPrefetch.Add(toOffer);
                    }
                }
            }

            if (prefetchSelf)
            {
                token.ThrowIfCancellationRequested();

                // Self is queued last, after any siblings.
                toPrefetch.Add(media);
            }

            // All queued records prefetch concurrently; one failure faults the whole WhenAll.
            await Task.WhenAll(toPrefetch.Select(m => PrefetchContent(m, canvasContext, repo, token)));
        }
    }
    #endregion // Cache

    /// <summary>
    /// Read the record sets for the record.
    /// Returns an empty array if the record has no drawing content.
    /// </summary>
    protected static async Task<IReadOnlyArray<MediaRecordSet>> GetMediaDrawingRecordsInternal(IRecord record, IRepositoryReadContext repo)
    {
        // Returns an empty array for unlinked links and for records that are neither links nor
        // media records.
        if (!HasDrawingContent(record))
        {
            return ReadOnlyArray<MediaRecordSet>.Empty;
        }

        return (await MediaRecordSet.Create((IMediaRecord)record, repo)).ToReadOnly();
    }

    protected async Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawingsInternal(
        IReadOnlyArray<MediaRecordSet> records,
        bool doNotRemoveFromCache,
        ICanvasContext canvasContext,
        CancellationToken token)
    {
        // Holds the drawings for one record; the caller clears it after moving the items to the
        // combined result.
        var media = new ReferenceHoldingList<MediaDrawing>();
        foreach (var r in records)
        {
            var drawing = default(MediaDrawing);
            // A prefetched drawing is reused only when the caller keeps cache entries and the
            // cached media has finished loading.
            if (doNotRemoveFromCache &&
                (drawing = PrefetchCache.Find(r)) is not null &&
                drawing.Media?.IsLoaded == true)
            {
                // A fresh drawing receives the cached drawing's state through CopyTo before going
                // through the cache.
                var clone = new MediaDrawing(r);
                drawing.CopyTo(clone, false, false, false, false);
                media.Add(PrefetchCache.FindOrAdd(r, _ => clone));
            }
            else
            {
                // Drawings built here use the default enhancement of 1, unlike prefetched ones.
                var drawingI = CreateMediaDrawing(r, canvasContext);
                if (drawingI is not null)
                {
                    // The new media is held while the list takes its reference on the drawing, whose
                    // brush joins a reference the media already has (as the prefetch does).
                    await drawingI.DoWithReferences(media.Add, token);
                }
            }
        }

        return media;
    }

    protected MediaDrawing? CreateMediaDrawing(MediaRecordSet record, ICanvasContext canvasContext, float enhancement = 1f)
    {
        // Callers must pass a non-empty set whose media source is not L1 media.
        Guard.IsFalse(record.IsEmpty, "isEmpty");
        Guard.IsFalse(record.MediaSourceRecord is IL1Media, "isL1Media");

        var media = default(IMedia?);
        try
        {
            // Document, Page and Treatment records share one media object per record set; on a
            // cache lock timeout the media is built unshared instead.
            if (CanShareMediaSource(record))
            {
                try
                {
                    media = MediaCache.FindOrAdd(record, r => CreateMedia(record, canvasContext, enhancement));
                }
                catch (LockTimeoutException)
                { }
            }

            // Also covers records that cannot share their media source.
            media ??= CreateMedia(record, canvasContext, enhancement);
        }
        catch (OperationCanceledException)
        { }
        catch (Exception ex)
        {
            // Failures are logged, not thrown; media stays null and the drawing below gets a
            // transparent fill.
            Log.Info($"Failed to create media source: {ex.Message}");
        }

        // Rotation comes from page or segment attributes of the L2 media and defaults to 0.
        var attributes = record.MediaRecord?.FindL2Media()?.Attributes;
        var rotation = attributes switch
        {
            PageAttributes page => page.RotationDegrees,
            SegmentAttributes segment => segment.RotationDegrees,
            _ => 0,
        };
        Drawing.Brush fill = Brushes.Transparent;
        if (media is not null)
        {
            fill = new MediaBrush()
            {
                Media = media,
                Rotation = rotation
            };
        }

        // The drawing type follows the media type; a failed media creation yields a plain
        // MediaDrawing.
        return media switch
        {
            IImageMedia => new ImageDrawing(record) { Style = { Fill = fill } },
            IAudiovisualMedia => new AudiovisualDrawing(record) { Style = { Fill = fill } },
            _ => new MediaDrawing(record) { Style = { Fill = fill } },
        };
    }

    protected static bool CanShareMediaSource(MediaRecordSet record)
    {
        // Designation is cacheable for prefetch but does not share its media source.
        return record.MediaRecord is Document or Page or Treatment;
    }

    protected static bool IsCacheable(MediaRecordSet record, ICanvasContext canvasContext)
    {
        // All three must hold: a presentation canvas, a supported media record type, and a scene
        // as the referring record.
        return (canvasContext is IPresentationContext) &&
               (record.MediaRecord is Document or Page or Treatment or Designation) &&
               (record.ReferringRecord is ISceneRecord);
    }

    protected static bool HasDrawingContent(IRecord record)
    {
        // Link is matched before IMediaRecord; a link with no attributes still counts as drawable.
        return record switch
        {
            Link link => link.Attributes?.Unlink != true,
            IMediaRecord => true,
            _ => false,
        };
    }

    /// <summary>
    /// Throws for empty sets, a missing case, or a source that is neither an image page nor an
    /// audiovisual segment; the cache and drawing code above rely on these throws.
    /// </summary>
    protected IMedia CreateMedia(MediaRecordSet record, ICanvasContext canvasContext, float enhancement = 1f)
    {
        if (record.IsEmpty)
        {
            throw new InvalidOperationException("Cannot create source from empty record set.");
        }

        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
        {
            throw new CaseNotAvailableException();
        }

        using (caseContext)
        {
            var mediaRecord = record.MediaRecord;
            var source = record.MediaSourceRecord;
            // Raising to at least 2 also pushes the resolution above the 1.01 threshold below.
            if (mediaRecord is Treatment)
            {
                // Treatments require a minimum 2x bitmap size due to their resolution independence.
                enhancement = Math.Max(enhancement, 2f);
            }

            // If the treatment resolution is too small it looks terrible when displayed at full screen resolution.
            // We want to use a resolution that ensures it doesn't look terrible, even when treatments are scaled up.
            var minResolution = Math.Max((float)canvasContext.Resolution.Height, 1080f);
            if (enhancement > 1.01) // Allow margin-of-error to remove one-off errors.
            {
                // However if we need to increase the resolution to allow for pan-and-scan then we do.
                minResolution *= enhancement;
            }

            var media = default(IMedia);
            // Null when the source has no file; the type checks below then decide whether a case
            // applies.
            var path = (source as IRecordWithFile)?.GetAbsoluteFilePath();
            switch (source)
            {
                // GetImageableFile resolves the page's file again, preferring the media copy, and
                // the minimum resolution is rounded up to whole pixels.
                case Page page when OblaRoContext.FileManager.IsMediaPath(path, MediaType.Image):
                {
                    var parameters = new ImageParameters(
                        GetImageableFile(page),
                        (int)Math.Ceiling(minResolution)
                        )
                    {
                        SuppressStampsWithName = canvasContext.Settings.SuppressPdfAnnotations,
                    };
                    media = CreateImage(parameters);
                    break;
                }
                case ISegmentRecord segment when OblaRoContext.FileManager.IsMediaPath(path, MediaType.Audiovisual):
                {
                    // Prefer the engineered file over the original when one exists.
                    if (segment.TryFindExistingMediaPath(out var mediaPath))
                    {
                        path = mediaPath;
                    }

                    var parameters = new AudiovisualParameters(
                        GetAudiovisualFile(path)
                        )
                    {
                        PlayerDispatcher = canvasContext.Dispatcher,
                    };
                    // A clip limit sets both the cue range and the starting position; playback is
                    // held inside the range only for designations.
                    if (mediaRecord is IClipRecord clip &&
                        clip.Limit is Limit limit)
                    {
                        parameters.CueRange = new TimeRange(limit.StartTime, limit.StopTime);
                        parameters.Position = limit.StartTime;
                        parameters.IsPositionRestrictedToCueRange = clip is Designation;
                    }
                    media = CreateAudiovisual(parameters);
                    break;
                }
                default:
                    // Reached for any other source type, or when the file type does not match the
                    // source kind.
                    throw new InvalidOperationException($"Cannot create source from record of type {source?.MediaType}. (Path={path})");
            }

            // Both cases assign media, so this holds unless a factory returned null.
            Guard.IsNotNull(media, nameof(media));
            return media;
        }
    }

    private void UpdateCacheSize()
    {
        // Both caches take the same limit; the PDF cache is not sized here.
        var maxCount = OblaRoContext.AppSettings.Presentation.MediaPrefetchCacheCount;
        PrefetchCache.MaxCount = maxCount;
        MediaCache.MaxCount = maxCount;
    }

    private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
    {
        ClearCache();
        return Task.CompletedTask;
    }

    private void HandlePresentationSettingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the prefetch cache count triggers a resize; the resize runs on the thread pool and
        // faults go to HandleFaulted.
        if (e.PropertyName == nameof(PresentationSettings.MediaPrefetchCacheCount))
        {
            // Changing settings is bad for cache stability; we do it in the background.
            _ = Task.Run(UpdateCacheSize).HandleFaulted();
        }
    }
}
