using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// One page of a PDF document as an image, rasterized through the document's shared session at
/// the requested resolution.
/// </summary>
public class PdfPageImagingSession : ImagingSessionBase
{
    private readonly ISessionLeaseProvider _leaseProvider;

    public PdfPageImagingSession(MediaDescriptor.Image descriptor, SizeI requestedResolution, ISessionLeaseProvider leaseProvider)
        : base(descriptor, requestedResolution)
    {
        _leaseProvider = leaseProvider;
    }

    protected override IEnumerable<MediaSessionInitializer> GetInitializers()
    {
        yield return InitializeInternal;
    }

    private async Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        // The document lease is held only while this page rasterizes; the registry retains the
        // open document for the next page.
        using var lease = _leaseProvider.AcquireLease(new MediaDescriptor.PdfDocument(Descriptor.Path));
        if (lease.Session is not PdfDocumentSession document)
            throw new InvalidOperationException($"Expected a {nameof(PdfDocumentSession)} for '{Descriptor.Path}'.");

        document.EnsureInitialized(context);
        await document.InitializeTask.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var image = document.Rasterize(new DocumentRasterizerOptions(RequestedResolution, Descriptor.PageNumber));
        // Height fixed at 792, width from the page's aspect, as for other images.
        Geometry = new Geometry.Rectangle(new Extent(new Size(792f * image.Resolution.Aspect.Ratio, 792f)));
        Image = image;
    }
}
