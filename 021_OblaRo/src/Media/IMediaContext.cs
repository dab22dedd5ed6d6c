/*
 * Shared context that media code works through. It offers sizing queries that map an aspect or
 * pixel size to a media size or resolution, calls keyed by file path to unload or reload media,
 * and one call to retry missing media. It also gives access to the dispatcher, settings, probes,
 * providers, toolkits, serializers and services media code needs, plus the media load operation
 * and the load timeout.
 */
using OblaRo.IO;
using OblaRo.Presentation.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.Media;

public interface IMediaContext
{
    Size GetMediaSizeInPoints(Aspect aspect);
    SizeI GetNearestMediaResolution(SizeI pixelSize);
    /// <summary>
    /// Every bound is a parameter, so each caller sets the tolerance, vertical range and
    /// pixel-count cap for its own query.
    /// </summary>
    SizeI GetNearestResolution(
        int verticalResolution,
        Aspect aspect,
        Tolerance threshold,
        int minVerticalResolution,
        int maxVerticalResolution,
        int maxPixelCount);
    Task UnloadMedia(string path);
    Task ReloadChangedMedia(string path);
    Task RetryMissingMedia();
    IDispatcher MainThreadDispatcher { get; }
    IAppSettings AppSettings { get; }
    IAudiovisualProbe AudiovisualProbe { get; }
    IImageProbe ImageProbe { get; }
    IModelLoader ModelLoader { get; }
    IFileManager FileManager { get; }
    IMediaProvider MediaProvider { get; }
    IImageToolkit ImageToolkit { get; }
    ITranscriptToolkit TranscriptToolkit { get; }
    IPdfToolkit PdfToolkit { get; }
    INavigationService NavigationService { get; }
    ISerializer PdfContentSerializer { get; }
    IAnnotationSerializer AnnotationSerializer { get; }
    IPresentationBindingContext BindingContext_Obsidian { get; }
    WorkOperation MediaLoadOp { get; }
    TimeSpan LoadTimeout { get; }
}
