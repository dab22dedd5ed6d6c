namespace OblaRo.Graphics.Media;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Plays a trimmed section of an audiovisual file through a leased shared playback session, and
/// raises a render revision for each frame the player renders.
/// </summary>
public sealed class ClipPlaybackSession
	: MediaSession<MediaDescriptor.Clip>,
	  IPlaybackSource,
	  IContentSource,
	  IBoundsSource,
	  IGeometrySource
{
	private readonly ISessionLeaseProvider _leaseProvider;
	private SessionLease? _avLease;
	private PlaybackSession? _session;

	private IAudiovisualSessionPlayer? _renderSource;

	public ClipPlaybackSession(MediaDescriptor.Clip descriptor, ISessionLeaseProvider leaseProvider) : base(descriptor)
	{
		_leaseProvider = leaseProvider;
	}

	protected override IEnumerable<MediaSessionInitializer> GetInitializers()
	{
		yield return InitializeInternal;
	}

	protected override Task Destroy() => TaskHelper.InvokeAndReturnAsTask(ReleaseSource);

	/// <summary>
	/// Unhooks the render handler before dropping the lease, so a player that outlives this session
	/// no longer bumps its revisions. Calling it twice does nothing.
	/// </summary>
	internal void ReleaseSource()
	{
		if (_renderSource is not null)
		{
			_renderSource.Render -= Player_Render;
			_renderSource = null;
		}

		if (_avLease is not null)
		{
			_avLease.Dispose();
			_avLease = null;
			_session = null;
		}
	}

	private async Task InitializeInternal(
		IMediaSessionContext context,
		Threading.IExecutionStatus status,
		CancellationToken ct)
	{
		var avDescriptor = new MediaDescriptor.Audiovisual(Descriptor.Path, 0);

		_avLease = _leaseProvider.AcquireLease(avDescriptor);

		// A lease whose session is not a playback session stops initialization here.
		if (_avLease?.Session is not PlaybackSession session)
		{
			throw new Exception("Expected PdfDocumentImagingSession for document session");
		}

		_session = session;
		session.EnsureInitialized(context);

		// The player is read only after the shared session finishes initializing.
		await session.InitializeTask;

		if (session.Player is { } player)
		{
			_renderSource = player;
			player.Render += Player_Render;
		}

		// Starts playback at the beginning of the trimmed range rather than at the start of the
		// file. A player a host already commands is left where its scene has it: a clip staged
		// ahead is sought by its host's clock when its scene is entered.
		var timeRange = Descriptor.TimeRange;
		if (Player is { } shared && !PlayerCommandRegistry.IsCommanded(shared))
			shared.Seek(timeRange.Begin);
	}

	private void Player_Render(object? sender, EventArgs e)
	{
		IncrementRevision(isFinal: false, rendered: true);
	}

	/// <summary>
	/// These stay null or default until a playback session is leased, and again after release.
	/// </summary>
	public IAudiovisualSessionPlayer? Player => _session?.Player;
	public Spatial.Extent Bounds => _session?.Bounds ?? default;
	public Geometry? Geometry => _session?.Geometry;
}
