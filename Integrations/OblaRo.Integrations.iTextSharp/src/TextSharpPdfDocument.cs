using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using iTextSharp.text.pdf;
using OblaRo.IO;
using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// The editable PDF document, read with iTextSharp. A reader is made on the first read while a
/// reference is held and closed with the last reference, so each read outside a held reference
/// sees the file as it is now. Pages are cached by page number for the life of the document.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditablePdfDocument))]
public class TextSharpPdfDocument : FileBase, IEditablePdfDocument
{
    private readonly ReferenceCounter _referenceCounter;
    private readonly SortedDictionary<int, TextSharpPdfPage> _pages = new();
    private PdfReader? _reader;
    private int _pageCount = -1;

    public TextSharpPdfDocument(string path, IMediaContext mediaContext) : base(path, mediaContext.FileManager)
    {
        _referenceCounter = new ReferenceCounter(null, OnLastReferenceRemoved);
        MediaContext = mediaContext;
    }

    /// <inheritdoc />
    public IMediaContext MediaContext { get; }

    /// <inheritdoc />
    public void Open(CancellationToken token) => AddReference(token);

    /// <inheritdoc />
    public void Close() => RemoveReference();

    /// <inheritdoc />
    public void AddReference(CancellationToken token = default) => _referenceCounter.AddReference(token);

    /// <inheritdoc />
    public void RemoveReference() => _referenceCounter.RemoveReference();

    /// <inheritdoc />
    public IDisposable HoldReference(CancellationToken token = default) => _referenceCounter.HoldReference(token);

    /// <inheritdoc />
    public bool TryHoldReferenceIfAny(out IDisposable? held) => _referenceCounter.TryHoldReferenceIfAny(out held);

    /// <inheritdoc />
    public int GetPageCount(CancellationToken token = default)
    {
        // Only a count above zero is kept, so a failed read is tried again on the next call.
        if (_pageCount > 0)
            return _pageCount;

        return _pageCount = Read(reader => reader.NumberOfPages, token);
    }

    /// <inheritdoc />
    IPdfPage IPdfDocument.GetPage(int pageNumber, CancellationToken token) => GetPage(pageNumber, token);

    /// <inheritdoc />
    public IEditablePdfPage GetPage(int pageNumber, CancellationToken token = default)
    {
        // Counting pages can open the file, so it runs before the lock is taken.
        if (pageNumber < 1 || pageNumber > GetPageCount(token))
            throw new ArgumentException("Invalid page number.", nameof(pageNumber));

        using var _ = TimedLocker.Lock(SyncLock);

        if (!_pages.TryGetValue(pageNumber, out var page))
        {
            page = new TextSharpPdfPage(this, pageNumber, MediaContext);
            _pages.Add(pageNumber, page);
        }

        return page;
    }

    /// <summary>
    /// Gets the unscaled, unrotated size of a page's crop box, in points.
    /// </summary>
    internal Size GetPageSize(int pageNumber, CancellationToken token = default) =>
        Read(reader =>
        {
            var box = reader.GetCropBox(pageNumber) ?? throw new ArgumentException("Invalid page number.", nameof(pageNumber));
            return new Size(box.Width, box.Height);
        }, token);

    /// <summary>
    /// Runs <paramref name="read"/> on the document's reader while holding a reference.
    /// </summary>
    internal T Read<T>(Func<PdfReader, T> read, CancellationToken token = default)
    {
        VerifyFile(token);

        using var _ = HoldReference(token);

        PdfReader reader;
        using (TimedLocker.Lock(SyncLock))
            reader = _reader ??= OpenReader(Path);

        return read(reader);
    }

    /// <summary>
    /// Drops the reader after the file was rewritten, so the next read takes the new file.
    /// </summary>
    internal void Reload()
    {
        _pageCount = -1;
        OnLastReferenceRemoved();
    }

    /// <summary>
    /// Reads a whole PDF file; the file is not kept open. Encrypted and unreadable files are
    /// reported as the PDF exceptions the rest of the program handles.
    /// </summary>
    internal static PdfReader OpenReader(string path)
    {
        try
        {
            return new PdfReader(path);
        }
        catch (Exception ex) when (ex is iTextSharp.text.exceptions.BadPasswordException or BadPasswordException)
        {
            throw new PdfEncryptionUnsupportedException(ex);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new PdfFormatUnsupportedException(ex);
        }
    }

    private void OnLastReferenceRemoved()
    {
        PdfReader? reader;
        using (TimedLocker.Lock(SyncLock))
        {
            reader = _reader;
            _reader = null;
        }

        reader?.Close();
    }

    /// <summary>
    /// Closes the reader whatever references are left, since each user gets its own document.
    /// </summary>
    public void Dispose() => OnLastReferenceRemoved();
}
