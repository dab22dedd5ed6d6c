using System;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// Renders media content to a raster by composing it through a privately owned background
/// presentation host.
/// </summary>
/// <remarks>The rasterizer owns its host, created on first use, so rasterizing never
/// disturbs live presented content.</remarks>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaContentRasterizer))]
public class MediaContentRasterizer : IMediaContentRasterizer
{
	/// <summary>
	/// Captures run up to 201 times: one first try, then one more after each of 200 delays.
	/// </summary>
	private const int MaxReadyAttempts = 200; // Roughly ten seconds at the retry delay below.
	private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

	/// <summary>
	/// Caps the rendered pixel height so a request can't ask for an absurdly high-resolution image.
	/// </summary>
	private const int MaxOutputHeight = 6600;

	private readonly Func<IBackgroundPresentationHost> _hostFactory;
	private IBackgroundPresentationHost _host;               // The rasterizer's owned host; created on first use.

	public MediaContentRasterizer(Func<IBackgroundPresentationHost> hostFactory)
	{
		_hostFactory = hostFactory;
	}


	public async Task<Raster?> RenderRecord(IMediaRecord record, IRepository repository,
		MediaRasterizeOptions options, IExecutionStatus status)
	{
		Composition composition = await Compose(record, repository);
		if (composition == Composition.Empty)
			return null;

		return (await RenderComposition(composition, options, status)).Raster;
	}

	public async Task<Composition> Compose(IMediaRecord record, IRepository repository)
	{
		// Compose and RenderComposition share one lazily created host, so composing first reuses
		// it for rendering.
		Composition composition = await (_host ??= _hostFactory()).Composer.Compose(record, repository);
		if (composition == Composition.Empty)
			return composition;
		// A single raster never uses prefetch or navigation hints, so drop them.
		return composition with
		{
			PrefetchHints = [], NavigationHints = NavigationHints.Empty,
		};
	}

	public async Task<RasterizedContent> RenderComposition(Composition composition,
		MediaRasterizeOptions options, IExecutionStatus status)
	{
		IBackgroundPresentationHost host = _host ??= _hostFactory();
		host.Aspect = options.Aspect;
		host.CropToContent = options.CropToContent;
		// Example: a PixelHeight of 0 renders at 16 pixels, and 10000 renders at 6600.
		host.OutputHeight = Math.Clamp(options.PixelHeight, 16, MaxOutputHeight);
		host.ShowsPresentationBackground = options.ShowPresentationBackground;
		// Compositions passed in directly may still carry hints, so they are stripped here as well
		// as in Compose.
		if (composition.PrefetchHints.IsEmpty == false || composition.NavigationHints.IsEmpty == false)
			composition = composition with { PrefetchHints = [], NavigationHints = NavigationHints.Empty };

		host.Attach(composition, AttachMode.PreserveClocks);

		// Capture only once the content is final and the frames shown come from the composed content;
		// otherwise discard the raster and try again until the attempts run out.
		int attempt = 0;
		for (;;)
		{
			status.ThrowIfCancellationRequested();
			// Players are sampled before and after the capture. If a player gains or loses its
			// frame during the capture, the raster may not show the composed video.
			IReadOnlyList<IAudiovisualSessionPlayer>? playersBefore = PlayersHoldingTheirFrames(host);
			Raster raster = await host.Capture(RasterEncoding.Png, status.CancellationToken);
			if (host.State.ContentFinal && DrewItsVideoFrames(playersBefore, PlayersHoldingTheirFrames(host)))
			{
				IReadOnlyList<MediaFault>? faults = host.State.MediaFaults;
				if (faults is { Count: > 0 })
				{
					// The caller never receives this raster, so it is disposed before throwing.
					raster.Dispose();
					throw faults.ToException();
				}
				// Any media fault rejects the capture, even when the content is final.
				return new RasterizedContent(raster, host.State.Frame.RenderInfo.Resolution, ContentBounds(host, raster));
			}

			raster.Dispose();
			if (attempt >= MaxReadyAttempts)
				throw new TimeoutException("Media content did not become ready to render.");
			await Task.Delay(RetryDelay, status.CancellationToken);
			attempt++;
		}
	}

	private static ExtentI ContentBounds(ICompositionHost host, Raster raster)
	{
		// The origin is the normalized view bounds scaled to the surface, and the size comes from
		// the raster. For example, X 0.25 on a 1920-wide surface gives 480.
		Spatial.SizeI surface = host.State.Frame.RenderInfo.Resolution;
		var bounds = host.ContentViewport.NormalizedViewBounds;
		return new ExtentI((int)MathF.Round(bounds.X * surface.Width), (int)MathF.Round(bounds.Y * surface.Height),
			raster.Resolution.Width, raster.Resolution.Height);
	}

	private static IReadOnlyList<IAudiovisualSessionPlayer>? PlayersHoldingTheirFrames(ICompositionHost host)
	{
		// Null when any active player has no current frame; an empty list when there are no players.
		IReadOnlyList<IAudiovisualSessionPlayer> players = host.ActivePlayers;
		foreach (IAudiovisualSessionPlayer player in players)
		{
			if (player.HasCurrentFrame == false)
				return null;
		}
		return players;
	}

	/// <summary>
	/// Whether the composed content drew its own video frames: true when no players are active, or
	/// when the same players that held their frames before the capture still hold them afterwards.
	/// </summary>
	internal static bool DrewItsVideoFrames(IReadOnlyList<IAudiovisualSessionPlayer>? before,
		IReadOnlyList<IAudiovisualSessionPlayer>? after)
	{
		if (after is null)
			return false;
		if (after.Count == 0)
			return true;
		// Players are compared by reference. Equal counts plus each later player found earlier
		// means the same players held frames both times.
		if (before is null || before.Count != after.Count)
			return false;
		foreach (IAudiovisualSessionPlayer player in after)
		{
			bool present = false;
			foreach (IAudiovisualSessionPlayer prior in before)
			{
				if (ReferenceEquals(prior, player))
				{
					present = true;
					break;
				}
			}
			if (present == false)
				return false;
		}
		return true;
	}

	public void Dispose()
	{
		// The rasterizer owns its presentation host and detaches any attached composition before
		// disposing it.
		if (_host is { } host)
		{
			// Clearing the field first means a later call creates a fresh host through the
			// factory, and a second Dispose does nothing.
			_host = null;
			host.Detach();
			(host as IDisposable)?.Dispose();
		}
	}
}
