using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Rendering;
using OblaRo.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Caller-driven render loop for still capture. It renders the current graph whenever
/// <see cref="CompositionHost{TFrameContext}.Capture(RasterEncoding, CancellationToken)"/>
/// is called; the render target is created on the first capture and reused afterwards.
/// </summary>
public class CaptureCompositionHost<TFrameContext> : CompositionHost<TFrameContext> where TFrameContext : class, IFrameContext
{
    private readonly Func<IRenderTarget<TFrameContext>> _targetFactory;
    private IRenderTarget<TFrameContext>? _target;

    private TimeSpan? _mediaPosition;
    /// <summary>
    /// Empty until the first track evaluation, so the overlay query returns an empty list before
    /// then.
    /// </summary>
    private IReadOnlyList<Id<Visual>> _trackInvalidatedVisuals = [];
    private readonly CapturePlayerPositioner _playerPositions = new();

    protected CaptureCompositionHost(
        Func<IRenderTarget<TFrameContext>> targetFactory,
        IRenderer<TFrameContext> renderer,
        IInteractionController interaction,
        Media.IBindingContext bindingContext)
        : base(renderer, interaction, bindingContext)
    {
        _targetFactory = targetFactory;
    }

    /// <summary>
    /// Moves both session clocks to <paramref name="position"/>. Track results refresh on the
    /// next capture.
    /// </summary>
    public void SeekClocks(TimeSpan position)
    {
        Clocks.Timeline.Seek(position);
        Clocks.Cue.Seek(position);
    }

    /// <summary>
    /// Sets the media time applied with each capture and positions the active players on it.
    /// Returns how many video players were positioned.
    /// </summary>
    public int SeekMedia(TimeSpan? position)
    {
        // Stored so each later capture re-applies this media time after its state update.
        _mediaPosition = position;
        return _playerPositions.Position(Runtime.ActivePlayerBindings, position);
    }

    /// <summary>
    /// Tracks are evaluated at a single clock snapshot, and the visuals they invalidated are kept
    /// for the overlay query.
    /// </summary>
    protected override Visual GetMaterializedRoot() =>
        Runtime.EvaluateTracks(Clocks.Snapshot(), out _trackInvalidatedVisuals);

    protected override IReadOnlyList<Id<Visual>> GetOverlayInvalidatedVisuals() =>
        _trackInvalidatedVisuals;

    public override async Task<Raster> Capture(RasterEncoding encoding, CancellationToken ct = default)
    {
        TFrameContext? context = null;
        try
        {
            // The target is created on the first capture rather than in the constructor, then
            // reused; Dispose releases it.
            IRenderTarget<TFrameContext> target = _target ??= _targetFactory();
            (IRenderFrame frame, context) = PrepareFrame(target);

            IRenderedFrame rendered = await RenderFrame(frame, target, context, ct);

            CommitFrame(rendered, context);
            UpdateState();
            // Applied after the state update so the position lands on the current players.
            _playerPositions.Position(Runtime.ActivePlayerBindings, _mediaPosition);

            return await target.EncodeAsImage(encoding, ct);
        }
        finally
        {
            // Null if no frame was prepared; otherwise disposed whether rendering succeeded or
            // threw.
            context?.Dispose();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _target?.Dispose();
            // Cleared so a repeated Dispose does not dispose the target again.
            _target = null;
        }

        base.Dispose(disposing);
    }
}
