/*
 * Supplies the application's media, drawing, document, audiovisual and text-metrics services by
 * passing every factory and service it receives on to WpfMediaProvider, and keeps only the GL
 * render device for itself. That device is held lazily and read only when playback is warmed up,
 * so creating the provider does not create the device.
 */
using OblaRo.Commands;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Registered with the Singleton policy under six interfaces, so each of these service types is
/// bound to this one class.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IWpfMediaProvider),
                     typeof(IMediaProvider), typeof(IDrawingProvider), typeof(IDocumentProvider),
                     typeof(IAudiovisualProvider), typeof(ITextMetricsProvider))]
public class WindowsMediaProvider : WpfMediaProvider {
    /// <summary>
    /// Held as Lazy so the render device is built on first use in WarmupPlayback rather than when
    /// this provider is constructed.
    /// </summary>
    private readonly Lazy<IGlRenderDevice> _glRenderDevice;

    /// <summary>
    /// Every argument except glRenderDevice goes to the base constructor in the order it arrives.
    /// </summary>
    public WindowsMediaProvider (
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
            Func<IAudiovisualSessionPlayer> playerFactory,
            Lazy<IGlRenderDevice> glRenderDevice,
            IWorkList workList,
            Lazy<INavigationService> navigationService,
            Lazy<ICommandManager> commandManager,
            Lazy<IMediaContext> mediaContext,
            Lazy<IOblaRoContext> oblaRoContext) :
        base(tiffPageFactory,
             editablePdfPageFactory,
             imageablePdfPageFactory,
             editablePdfDocumentFactory,
             imageablePdfDocumentFactory,
             wordDocumentFactory,
             imageFileFactory,
             audioVisualFileFactory,
             imageFactory,
             audioVisualFactory,
             ffMpegWaveformProviderFactory,
             pcmWaveformProviderFactory,
             ffMpegEncoderFactory,
             playerFactory,
             workList,
             navigationService,
             commandManager,
             mediaContext,
             oblaRoContext) {
        _glRenderDevice = glRenderDevice;
    }

    /// <summary>
    /// Reading Value here creates the render device on the first call, and later calls reuse that
    /// same device.
    /// </summary>
    public override void WarmupPlayback () => MpvSessionPlayer.Warmup(_glRenderDevice.Value);
}
