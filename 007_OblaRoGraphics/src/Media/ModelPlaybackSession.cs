/*
 * Plays an animation of a 3D model as a media session. Initialisation leases the still-model
 * session for the same file, waits for it to load, probes the file for the chosen animation and
 * builds a ModelAnimationPlayer driven by the context clock, sized from the model bounds and
 * seeked to the descriptor's begin. Each frame the player renders raises the session revision.
 * Until initialisation finishes, Model, Player and Geometry are null and Bounds is the default
 * extent; Destroy undoes these steps and releases the lease.
 */
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// An animated model: the loaded model is leased from the shared still-model session, and a
/// clock-driven player keeps the animation's position for posing it.
/// </summary>
public sealed class ModelPlaybackSession
    : MediaSession<MediaDescriptor.Model>,
      IModelSource,
      IPlaybackSource,
      IBoundsSource,
      IGeometrySource
{
    private readonly ISessionLeaseProvider _leaseProvider;
    private SessionLease? _modelLease;
    private ModelSession? _model;
    private ModelAnimationPlayer? _player;

    public ModelPlaybackSession(MediaDescriptor.Model descriptor, ISessionLeaseProvider leaseProvider) : base(descriptor)
    {
        _leaseProvider = leaseProvider;
    }

    public IModelScene? Model => _model?.Model;

    public IAudiovisualSessionPlayer? Player => _player;

    public Extent Bounds => _model?.Bounds ?? default;

    public Geometry? Geometry => _model?.Geometry;

    protected override IEnumerable<MediaSessionInitializer> GetInitializers()
    {
        yield return InitializeInternal;
    }

    private async Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        // The still descriptor of the same file, so every animation of a model shares one load.
        _modelLease = _leaseProvider.AcquireLease(new MediaDescriptor.Model(Descriptor.Path));
        // Any other session type under the still descriptor is treated as an error.
        if (_modelLease.Session is not ModelSession model)
            throw new InvalidOperationException($"Expected a {nameof(ModelSession)} for '{Descriptor.Path}'.");

        // Starts loading if no other lessee has, then waits on the same task every lessee shares.
        model.EnsureInitialized(context);
        await model.InitializeTask.ConfigureAwait(false);
        // Checked after the wait and before anything is stored, so a canceled start leaves Model
        // and Player null.
        ct.ThrowIfCancellationRequested();
        _model = model;

        var info = context.ModelLoader.Probe(context.PreparePath(Descriptor.Path));
        // A requested index with no matching animation gives null, and the player is then built
        // with a null duration.
        var animation = Descriptor.AnimationIndex is { } index
            ? info.Animations.FirstOrDefault(a => a.Index == index)
            : info.DefaultAnimation;
        // Bounds are truncated to whole pixels: a 10.7 by 4.2 box gives a 10 by 4 player size.
        var box = model.Bounds.Size;
        var player = new ModelAnimationPlayer(
            SemanticKey.Create("model-animation", Descriptor.ToString()),
            animation?.Duration,
            new SizeI((int)box.Width, (int)box.Height),
            context.Time);
        // Subscribed before Load, so frames rendered while loading already raise the revision.
        player.Render += Player_Render;
        await player.Load(Descriptor.Path).ConfigureAwait(false);
        player.Seek(Descriptor.Begin);
        _player = player;
    }

    /// <summary>
    /// Each rendered frame counts as a new, non-final revision of the content.
    /// </summary>
    private void Player_Render(object? sender, EventArgs e) => IncrementRevision(isFinal: false, rendered: true);

    protected override Task Destroy()
    {
        if (_player is { } player)
        {
            // Unsubscribing first keeps a late frame from touching a session being torn down.
            player.Render -= Player_Render;
            player.Dispose();
            _player = null;
        }
        // The model reference is cleared before the lease is released, so Model stops pointing at
        // the shared session.
        _model = null;
        _modelLease?.Dispose();
        _modelLease = null;
        return Task.CompletedTask;
    }
}
