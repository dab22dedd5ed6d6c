using OblaRo.Media;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Keeps a PDF document open so that its pages rasterize without reopening it. Page sessions
/// lease it and rasterize through it one page at a time.
/// </summary>
public sealed class PdfDocumentSession : MediaSession<MediaDescriptor.PdfDocument>
{
    private readonly object _gate = new();
    private IPdfRasterizer? _rasterizer;
    private IPdfRasterizerSession? _document;

    public PdfDocumentSession(MediaDescriptor.PdfDocument descriptor) : base(descriptor)
    {
    }

    protected override IEnumerable<MediaSessionInitializer> GetInitializers()
    {
        yield return InitializeInternal;
    }

    private Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        var rasterizer = context.PdfRasterizer;
        var document = rasterizer.BeginSession(context.PreparePath(Descriptor.Path));
        lock (_gate)
        {
            _rasterizer = rasterizer;
            _document = document;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rasterizes one page. Calls are serialized, since a document session is not shared safely.
    /// </summary>
    public Raster Rasterize(DocumentRasterizerOptions options)
    {
        lock (_gate)
        {
            if (_rasterizer is null || _document is null)
                throw new InvalidOperationException($"The document '{Descriptor.Path}' is not open.");
            return _rasterizer.Rasterize(_document, options);
        }
    }

    protected override Task Destroy()
    {
        lock (_gate)
        {
            _document?.Dispose();
            _document = null;
            _rasterizer = null;
        }
        return Task.CompletedTask;
    }
}
