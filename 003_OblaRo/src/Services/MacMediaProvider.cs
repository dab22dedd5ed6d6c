/*
 * Registers as both the WPF media provider and the generic media provider. It passes every factory
 * and service unchanged to WpfMediaProvider, so documents, images, waveforms, encoding and session
 * playback behave exactly as in the base class. The only override is GetAudiovisualPlayer, which
 * always throws NotSupportedException. A caller that asks for a legacy player through this
 * provider therefore gets an exception instead of a player.
 */
using MvvmCross;
using MvvmCross.Platforms.Wpf.Core;
using OblaRo.Commands;
using OblaRo.Graphics.Media;
using OblaRo.ViewModels;
using OblaRo.Media;
using OblaRo.Threading;
using System;
using System.Windows.Controls;

namespace OblaRo.Services;

/// <summary>
/// macOS implementation of <see cref="IMediaProvider"/> that inherits all media functionality
/// from <see cref="WpfMediaProvider"/> except legacy audiovisual playback, which is not supported.
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(IWpfMediaProvider), typeof(IMediaProvider) })]
public class MacMediaProvider : WpfMediaProvider
{
	// The Lazy wrappers for navigation, command manager, media context and app context are
	// forwarded without being resolved, so those services are created only when the base class
	// first reads them. The parameters are passed to the base constructor by position, so their
	// order here must match the base signature.
	public MacMediaProvider(
		   Func<string, ITiffPage> tiffPageFactory,
		   Func<IPdfDocument, int, IEditablePdfPage> editablePdfPageFactory,
		   Func<IPdfDocument, int, IImageablePdfPage> imageablePdfPageFactory,
		   Func<string, IEditablePdfDocument> editablePdfDocumentFactory,
		   Func<string, IImageablePdfDocument> imageablePdfDocumentFactory,
		   Func<string, IWordDocument> wordDocumentFactory,
		   Func<string, IImageFile> imageFileFactory,
		   Func<string, IAudiovisualFile> audioVisualFileFactory,
		   Func<IImageParameters, IImageMedia> imageFactory,
		   Func<IAudiovisualParameters, IAudiovisualMedia> audioVisualFactory,
		   Func<IFFmpegWaveformProvider> ffMpegWaveformProviderFactory,
		   Func<IPcmWaveformProvider> pcmWaveformProviderFactory,
		   Func<IFFmpegAudiovisualEncoder> ffMpegEncoderFactory,
		   Func<IAudiovisualSessionPlayer> sessionPlayerFactory,
		   IWorkList workList,
		   Lazy<INavigationService> navigationService,
		   Lazy<ICommandManager> commandManager,
		   Lazy<IMediaContext> mediaContext,
		   Lazy<IOblaRoContext> oblaRoContext)
		: base(tiffPageFactory, editablePdfPageFactory, imageablePdfPageFactory,
		   editablePdfDocumentFactory, imageablePdfDocumentFactory, wordDocumentFactory,
		   imageFileFactory, audioVisualFileFactory, imageFactory, audioVisualFactory,
		   ffMpegWaveformProviderFactory, pcmWaveformProviderFactory, ffMpegEncoderFactory,
		   sessionPlayerFactory, workList, navigationService, commandManager,
		   mediaContext, oblaRoContext)
	{
	}

	// Throws for every input, including a null info or dispatcher; this method never creates a
	// player.
	public override IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher)
		=> throw new NotSupportedException("Legacy AV playback is not available on macOS; playback runs through the Obsidian engine (mpv).");
}
