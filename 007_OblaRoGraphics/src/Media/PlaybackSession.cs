using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Plays a whole audiovisual file through a player from the media context. Each frame the player
/// renders raises the render revision.
/// </summary>
public sealed class PlaybackSession
    : MediaSession<MediaDescriptor.Audiovisual>,
      IPlaybackSource,
      IBoundsSource,
      IGeometrySource
{
    public PlaybackSession(MediaDescriptor.Audiovisual descriptor) : base(descriptor)
    {
    }

    public IAudiovisualSessionPlayer? Player { get; private set; }

    public Extent Bounds => Geometry?.Bounds ?? default;

    public Geometry? Geometry { get; private set; }

    protected override IEnumerable<MediaSessionInitializer> GetInitializers()
    {
        yield return InitializeInternal;
    }

    private async Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        var player = context.CreatePlayer();
        Player = player;
        await player.Load(context.PreparePath(Descriptor.Path)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Same box as still images: 792 units high, as wide as the picture's aspect. Audio
        // without a picture gets a 16:9 box.
        var display = player.DisplaySize.IsEmpty ? player.FrameSize.ToSize() : player.DisplaySize;
        var aspect = display.Width > 0 && display.Height > 0 ? display.Width / display.Height : 16f / 9f;
        Geometry = new Geometry.Rectangle(new Extent(new Size(792f * aspect, 792f)));
        player.Render += Player_Render;
    }

    private void Player_Render(object? sender, EventArgs e) => IncrementRevision(isFinal: false, rendered: true);

    protected override Task Destroy()
    {
        if (Player is { } player)
        {
            player.Render -= Player_Render;
            player.Dispose();
            Player = null;
        }
        return Task.CompletedTask;
    }
}
