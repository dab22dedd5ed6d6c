/*
 * Acts as a singleton hub for media services and coordinates unloading and reloading media across
 * view models, presentation hosts and the binding context. Most services are held as Lazy values
 * and only resolved on first property access. The audiovisual probe is built lazily from the probe
 * and encoder sections of the current app settings. UnloadMedia clears every open view that
 * references a path, clears the provider cache and detaches both hosts before unloading sessions.
 * ReloadChangedMedia detaches only the hosts whose composition references the path, unloads the
 * sessions, then reattaches the same compositions. CreateLoadStatus tracks each media load as work
 * under the MediaLoadOp token scheme.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Media;

/// <summary>
/// Application-wide service surface owned by the presentation stack: the presentation
/// binding context, the load/unload orchestration, audiovisual / image / PDF probe and
/// toolkit accessors, the annotation serializer, and the work operation for media
/// load operations.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IMediaContext), typeof(IMediaSessionContext))]
public class MediaContext : ContextBase, IMediaContext, IMediaSessionContext
{
	private readonly Lazy<IImageToolkit> _imageToolkit;
	private readonly Lazy<IFileManager> _fileManager;
	private readonly Lazy<IMediaProvider> _mediaProvider;
	private readonly Lazy<INavigationService> _navigationService;
	private readonly Lazy<Transcripts.ITranscriptToolkit> _transcriptToolkit;
	private readonly Lazy<IAudiovisualProbe> _audioVisualProbe;
	private readonly Lazy<IImageProbe> _imageProbe;
	private readonly Lazy<IPdfToolkit> _pdfToolkit;
	private readonly Lazy<IAnnotationSerializer> _annotationSerializer;
	private readonly Lazy<IPresentationBindingContext> _bindingContext;
	private readonly Lazy<IModelLoader> _modelLoader;
	private readonly Lazy<IHeicRasterizer> _heicRasterizer;
	private readonly Lazy<ITiffRasterizer> _tiffRasterizer;
	public ISerializer PdfContentSerializer { get; } = new JsonSerializer();

	public MediaContext(IWorkList workList,
		Lazy<IPresentationBindingContext> bindingContext,
		Lazy<IImageToolkit> imageToolkit,
		Lazy<IFileManager> fileManager,
		Lazy<IMediaProvider> mediaProvider,
		Lazy<INavigationService> navigationService,
		Lazy<Transcripts.ITranscriptToolkit> transcriptToolkit,
		Func<AudiovisualProbeSettings, AudiovisualEncoderSettings, IAudiovisualProbe> audioVisualProbeFactory,
		Lazy<IImageProbe> imageProbe,
		Lazy<IPdfToolkit> pdfToolkit,
		Lazy<IAnnotationSerializer> annotationSerializer,
		Lazy<IModelLoader> modelLoader,
		Lazy<IHeicRasterizer> heicRasterizer,
		Lazy<ITiffRasterizer> tiffRasterizer,
		Func<IAudiovisualSessionPlayer> playerFactory,
		IOblaRoContext oblaRoContext) : base(oblaRoContext)
	{
		_bindingContext = bindingContext;
		_modelLoader = modelLoader;
		_heicRasterizer = heicRasterizer;
		_tiffRasterizer = tiffRasterizer;
		_mediaProvider = mediaProvider;
		_fileManager = fileManager;
		_imageToolkit = imageToolkit;
		_navigationService = navigationService;
		_transcriptToolkit = transcriptToolkit;
		_imageProbe = imageProbe;
		_pdfToolkit = pdfToolkit;
		_annotationSerializer = annotationSerializer;
		// Settings are read when AudiovisualProbe is first accessed, not during construction.
		// Settings changed before that point are used, but later changes do not rebuild the probe.
		_audioVisualProbe = new Lazy<IAudiovisualProbe>(() =>
		{
			AudiovisualProbeSettings probeSettings = OblaRoContext.AppSettings.Audiovisuals.Probe;
			AudiovisualEncoderSettings encoderSettings = OblaRoContext.AppSettings.Audiovisuals.Encoder;
			return audioVisualProbeFactory(probeSettings, encoderSettings);
		});
		// There is a single operation per context, and CreateLoadStatus draws a token from it for
		// each load.
		MediaLoadOp = new WorkOperation("Load media from file", workList);
	}

	public Size GetMediaSizeInPoints(Aspect aspect)
	{
		// Width follows height times the aspect ratio. For example, a MediaHeight of 100 with a
		// ratio of 1.5 gives a size of 150 by 100 points.
		float height = OblaRoContext.AppSettings.Presentation.MediaHeight;
		return new Size(height * aspect.Ratio, height);
	}

	public SizeI GetNearestMediaResolution(SizeI pixelSize)
	{
		// The vertical resolution has no upper bound here (int.MaxValue), so only the minimum and
		// the pixel-count cap limit the result.
		return GetNearestResolution(pixelSize.Height, pixelSize.Aspect, AppSettings.Presentation.ResolutionChangeThreshold,
			AppSettings.Presentation.MinVerticalResolution, int.MaxValue, AppSettings.Presentation.MediaMaxPixelCount);
	}

	public SizeI GetNearestResolution(int verticalResolution, Aspect aspect, Tolerance threshold, int minVerticalResolution, int maxVerticalResolution, int maxPixelCount)
	{
		return ResolutionLadder.Nearest(verticalResolution, aspect, threshold, minVerticalResolution, maxVerticalResolution, maxPixelCount);
	}

	/// <summary>
	/// Evicts all live sessions for a media file so it will be reloaded fresh on next
	/// presentation. Must be called before deleting a file from disk.
	/// </summary>
	public async Task UnloadMedia(string? path)
	{
		// A null path has nothing to unload and returns before any view or host is touched.
		if (path is null)
			return;

		// Either view model can be null when its view is not open. Each one is then skipped.
		IDesignationEditorViewModel? editorVm = await NavigationService.Find<IDesignationEditorViewModel>();
		IDesignationPreviewViewModel? previewVm = await NavigationService.Find<IDesignationPreviewViewModel>();
		// The editor keeps running with its content cleared, while the preview is closed outright.
		if (editorVm is not null && editorVm.Content.DescendantMedia.OfType<IMedia>()
				.Select(a => a.Parameters.Source.Path).ToReadOnly().Contains(path))
		{
			await editorVm.ClearContent();
		}
		if (previewVm is not null && previewVm.Content.DescendantMedia.OfType<IMedia>()
				.Select(a => a.Parameters.Source.Path).ToReadOnly().Contains(path))
		{
			await previewVm.TryClose();
		}

		// Each canvas that references the path is blanked instead of closed.
		foreach (ICanvasViewModel vm in NavigationService.Presentation.ViewModels)
		{
			if (vm.Content.DescendantMedia.OfType<IMedia>()
				.Select(a => a.Parameters.Source.Path)
				.ToReadOnly().Contains(path))
				await vm.Content.ShowBlankCanvas();
		}

		// The cache is cleared and both hosts are detached before the unload loop below, so their
		// compositions no longer hold the media when it runs.
		MediaProvider.ClearCache();
		await NavigationService.Presentation.ViewerHost.DetachAsync();
		await NavigationService.Presentation.PresentationHost.DetachAsync();

		// The loop makes at most four passes and stops at the first pass that unloads nothing. For
		// example, results of 2 and then 0 mean two calls.
		for (int i = 0; i < 4 && await BindingContext_Obsidian.UnloadMedia(path) > 0; i++) { }
	}

	/// <summary>
	/// Reloads the sessions of presented content that references a media file whose
	/// content changed on disk.
	/// </summary>
	public async Task ReloadChangedMedia(string? path)
	{
		if (path is null)
			return;

		MediaProvider.ClearCache();
		IPresentationContext presentation = NavigationService.Presentation;
		// Compositions may hold the raw path or the prepared form, so both are matched.
		string preparedPath = FileManager.PreparePath(path);

		// Targets are selected from each host's composition, matched against both the given
		// and the prepared path.
		IReadOnlyList<IPresentationHost> hosts = ChangedMediaReload.SelectHosts(presentation.ViewerHost,
			presentation.PresentationHost, presentation.IsPresenting,
			h => CompositionMediaPaths.References(h.State.Composition, path, preparedPath));
		// The list pairs each detached host with the composition it showed, so the same content
		// can be restored after the unload.
		var detached = new List<(IPresentationHost Host, OblaRo.Graphics.Composition.Composition Composition)>();
		foreach (IPresentationHost host in hosts)
		{
			// Detach drops the stale session, so the reload below resolves a fresh player.
			OblaRo.Graphics.Composition.Composition composition = host.State.Composition;
			await host.DetachAsync();
			detached.Add((host, composition));
		}

		// Drop evicted players from the provider so a fresh session is created on next use.
		// Repeat briefly to catch any releases that complete asynchronously after detach.
		for (int i = 0; i < 4 && await BindingContext_Obsidian.UnloadMedia(path) > 0; i++) { }

		// Reattach the captured compositions so they recreate their media sessions.
		foreach ((IPresentationHost host, OblaRo.Graphics.Composition.Composition composition) in detached)
			host.Attach(composition, AttachMode.PreserveClocks);
	}

	/// <summary>
	/// Returns the binding context's eviction task unchanged, so callers can await it.
	/// </summary>
	public Task RetryMissingMedia()
	{
		return BindingContext_Obsidian.EvictUnusedSessions();
	}


	#region Properties

	/// <summary>
	/// Each access resolves the Lazy on first use, and every later access returns the same
	/// instance.
	/// </summary>
	public IPresentationBindingContext BindingContext_Obsidian => _bindingContext.Value;
	public IDispatcher MainThreadDispatcher => OblaRoContext.MainThreadDispatcher;
	public TimeSpan LoadTimeout => OblaRoContext.AppSettings.Presentation.MediaTimeout;

	public IAudiovisualProbe AudiovisualProbe => _audioVisualProbe.Value;
	public IImageProbe ImageProbe => _imageProbe.Value;
	public Transcripts.ITranscriptToolkit TranscriptToolkit => _transcriptToolkit.Value;

	public IMediaProvider MediaProvider => _mediaProvider.Value;
	public IFileManager FileManager => _fileManager.Value;
	public INavigationService NavigationService => _navigationService.Value;
	public IImageToolkit ImageToolkit => _imageToolkit.Value;
	public IAppSettings AppSettings => OblaRoContext.AppSettings;

	public IPdfToolkit PdfToolkit => _pdfToolkit.Value;
	public IAnnotationSerializer AnnotationSerializer => _annotationSerializer.Value;

	public WorkOperation MediaLoadOp { get; }

	/// <summary>
	/// The work's delegate only awaits the given completion task, so the work ends exactly when
	/// that task ends.
	/// </summary>
	IExecutionStatus IMediaSessionContext.CreateLoadStatus(string title, string message, Task completion)
	{
		// Track the load as a work item that observes the launch completing; its token is
		// released once the work ends.
		ExecutionToken token = MediaLoadOp.CreateToken();
		Work work = token.CreateWork(async _ => await completion,
			ExecutionHint.Monitored, 300);
		work.Title = title;
		work.Message = message;
		// RunLoadWork is started without being awaited and the work is returned immediately, so
		// the caller can observe it while it runs. Faults are routed to the media log aspect.
		RunLoadWork(work, token).HandleFaulted(LogAspect.Media);
		return work;
	}

	private async Task RunLoadWork(Work work, ExecutionToken token)
	{
		// Any exception from the work is caught and dropped here, so the finally block frees the
		// token whether the work completed, failed or was cancelled.
		try
		{
			await work.Run();
		}
		catch
		{
		}
		finally
		{
			MediaLoadOp.DestroyToken(token);
		}
	}

	/// <summary>
	/// The explicit interface members below forward to the lazily held toolkits, so each one forces
	/// its service to be created on first use.
	/// </summary>
	string IMediaSessionContext.PreparePath(string path) => FileManager.PreparePath(path);
	IPdfRasterizer IMediaSessionContext.PdfRasterizer => PdfToolkit.Rasterizer;
	IImageRasterizer IMediaSessionContext.ImageRasterizer => ImageToolkit.Rasterizer;
	public IModelLoader ModelLoader => _modelLoader.Value;
	IHeicRasterizer IMediaSessionContext.HeicRasterizer => _heicRasterizer.Value;
	ITiffRasterizer IMediaSessionContext.TiffRasterizer => _tiffRasterizer.Value;

	IAudiovisualSessionPlayer IMediaSessionContext.CreatePlayer() => MediaProvider.CreatePlayer();

	Raster IMediaSessionContext.CreateImage(Color color, SizeI size) => ImageToolkit.CreateImage(color, size);

	#endregion
}
