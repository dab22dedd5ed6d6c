/*
 * Wraps a PDF file as a reference-counted document. While references are held it keeps an InputPdf
 * and a PdfRasterizer over it, and pages read these handles from it. The ReferenceCounter is given
 * OnFirstReferenceAdded, which opens both handles, and OnLastReferenceRemoved, which disposes
 * them. Callers must therefore pair each AddReference, Open or HoldReference with a release.
 * GetPage checks the page number against a cached page count and keeps one DynamicPdfPage per
 * number, under the same SyncLock the open and release callbacks use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ceTe.DynamicPDF.Rasterizer;
using OblaRo.IO;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageablePdfDocument))]
public class DynamicPdfDocument : FileBase, IImageablePdfDocument
{
    /// <summary>
    /// Receives the open and release callbacks; every reference method below delegates to it.
    /// </summary>
    private readonly ReferenceCounter _referenceCounter;
    private InputPdf? _inputPdf;
    private PdfRasterizer? _rasterizer;
    /// <summary>
    /// One page object per page number, filled lazily by GetPage under SyncLock.
    /// </summary>
    private readonly SortedDictionary<int, DynamicPdfPage> _pages = new();
    /// <summary>
    /// -1 means never read and 0 means a read was started; only a positive value is treated as
    /// cached.
    /// </summary>
    private int _pageCount = -1;

    public DynamicPdfDocument(string path, IMediaContext mediaContext) : base(path, mediaContext.FileManager)
    {
        _referenceCounter = new ReferenceCounter(OnFirstReferenceAdded, OnLastReferenceRemoved);
        MediaContext = mediaContext;
    }

    /// <inheritdoc />
    public IMediaContext MediaContext { get; }

    /// <inheritdoc />
    public void Open(CancellationToken token)
    {
        AddReference(token);
    }

    /// <inheritdoc />
    public void Close()
    {
        RemoveReference();
    }

    /// <inheritdoc />
    public void AddReference(CancellationToken token)
    {
        _referenceCounter.AddReference(token);
    }

    /// <inheritdoc />
    public void RemoveReference()
    {
        _referenceCounter.RemoveReference();
    }

    /// <inheritdoc />
    public IDisposable HoldReference(CancellationToken token)
    {
        return _referenceCounter.HoldReference(token);
    }

    /// <inheritdoc />
    public bool TryHoldReferenceIfFileExists(out IDisposable? held, out PdfRasterizer? rasterizer, out InputPdf? inputPdf, CancellationToken token = default)
    {
        // When the file is missing no reference is taken, so the caller has nothing to release.
        if (!Exists)
        {
            held = null;
            rasterizer = null;
            inputPdf = null;
            return false;
        }

        // The handles are read only after the reference is held, and stay available until the
        // returned disposable is released.
        held = _referenceCounter.HoldReference(token);
        rasterizer = _rasterizer;
        inputPdf = _inputPdf;
        return true;
    }

    /// <inheritdoc />
    public int GetPageCount(CancellationToken token = default)
    {
        var pageCount = _pageCount;
        // A zero or negative count is never trusted, so an unfinished or failed read is tried
        // again on the next call.
        if (pageCount > 0)
        {
            return pageCount;
        }

        _pageCount = 0;

        if (!TryHoldReferenceIfFileExists(out var referenceToken, out var rasterizer, out var _, token))
        {
            throw new FileNotFoundException("The document could not be found.", Path);
        }

        using var _ = referenceToken;

        try
        {
            pageCount = rasterizer.Pages.Count;
            _pageCount = pageCount;
        }
        catch (Exception ex)
        {
            // If the helper returns without throwing, the method returns the value read at entry,
            // which is not positive.
            PdfExceptionHelper.HandleException(ex);
        }

        return pageCount;
    }

    /// <inheritdoc />
    public bool TryHoldReferenceIfAny(out IDisposable? held)
    {
        return _referenceCounter.TryHoldReferenceIfAny(out held);
    }

    /// <inheritdoc />
    IPdfPage IPdfDocument.GetPage(int pageNumber, CancellationToken token) => GetPage(pageNumber, token);

    /// <inheritdoc />
    public IImageablePdfPage GetPage(int pageNumber, CancellationToken token = default)
    {
        // Rejects a non-PDF path or an out-of-range page before the lock is taken; this check may
        // read the count and open the file.
        VerifyFile(pageNumber, token);

        using var _ = TimedLocker.Lock(SyncLock);

        // Cached pages are returned as is, so repeated calls for page 2 give the same object.
        if (_pages.ContainsKey(pageNumber))
        {
            return _pages[pageNumber];
        }

        var page = CreatePage(pageNumber, token);

        _pages.Add(pageNumber, page);

        return page;
    }

    protected void VerifyFile(int pageNumber, CancellationToken token)
    {
        if (!FileManager.IsFile(Path) || !FileManager.IsPdfPath(Path))
        {
            throw new ArgumentException("Invalid file path.");
        }

        // Page numbers are 1-based: for a 3-page file, 1 to 3 pass while 0 and 4 throw.
        if (pageNumber < 1 || pageNumber > GetPageCount(token))
        {
            throw new ArgumentException("Invalid page number.");
        }
    }

    protected DynamicPdfPage CreatePage(int pageNumber, CancellationToken token)
    {
        Guard.IsTrue(pageNumber > 0);

        var pageCount = GetPageCount(token);

        // Repeats the range check from VerifyFile so CreatePage keeps it when called on its own.
        Guard.IsTrue(pageNumber <= pageCount);

        return new DynamicPdfPage(this, pageNumber, MediaContext);
    }

    /// <inheritdoc />
    protected void OnFirstReferenceAdded(CancellationToken token)
    {
        // With no file the handles stay null.
        if (!Exists)
        {
            return;
        }

        try
        {
            using var _ = TimedLocker.Lock(SyncLock);

            // The rasterizer is built over the InputPdf, and both fields are set only after both
            // constructors have succeeded.
            var pdf = new InputPdf(Path);
            var rasterizer = new PdfRasterizer(pdf);
            _inputPdf = pdf;
            _rasterizer = rasterizer;
        }
        catch (Exception ex)
        {
            PdfExceptionHelper.HandleException(ex);
        }
    }

    /// <inheritdoc />
    protected void OnLastReferenceRemoved()
    {
        // Fields are cleared before disposal, and the rasterizer is disposed first because it was
        // built on the InputPdf.
        using var _ = TimedLocker.Lock(SyncLock);

        var rasterizer = _rasterizer;
        var pdf = _inputPdf;
        _rasterizer = null;
        _inputPdf = null;
        rasterizer?.Dispose();
        pdf?.Dispose();
    }
}
