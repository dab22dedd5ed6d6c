using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// A 3-D model loaded through the media context's model loader, shown in a 4:3 box.
/// </summary>
public sealed class ModelSession
    : MediaSession<MediaDescriptor.Model>,
      IModelSource,
      IBoundsSource,
      IGeometrySource
{
    public ModelSession(MediaDescriptor.Model descriptor) : base(descriptor)
    {
    }

    public IModelScene? Model { get; private set; }

    public Extent Bounds => Geometry?.Bounds ?? default;

    public Geometry? Geometry { get; private set; }

    protected override IEnumerable<MediaSessionInitializer> GetInitializers()
    {
        yield return InitializeInternal;
    }

    private Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        Model = context.ModelLoader.LoadModel(context.PreparePath(Descriptor.Path), 0, status);
        // 792 units high like every other content, in the 4:3 shape models render at.
        Geometry = new Geometry.Rectangle(new Extent(new Size(1056f, 792f)));
        return Task.CompletedTask;
    }

    protected override Task Destroy()
    {
        Model?.Dispose();
        Model = null;
        return Task.CompletedTask;
    }
}
