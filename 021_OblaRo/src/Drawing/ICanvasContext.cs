/*
 * Shared services for a canvas. It creates renderers for canvas lists and presentation hosts, and
 * exposes messaging, the case, files, media, settings, system info and annotation serialization.
 * It also reports canvas size and pixel resolution, and raises a Changing and a Changed event for
 * each, carrying ValueChangeEventArgs.
 */
namespace OblaRo.Drawing;

using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using System;

public interface ICanvasContext :
    IHasDispatcher
{
    ICanvasRenderer CreateRenderer(ICanvasList owner);

    IPresentationHost CreateHost();

    IMessenger AppMessenger { get; }

    ICaseProvider Case { get; }

    IFileManager FileManager { get; }

    event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanging;
    event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanged;

    event EventHandler<ValueChangeEventArgs<Size>>? SizeChanging;
    event EventHandler<ValueChangeEventArgs<Size>>? SizeChanged;

    Size Size { get; }

    SizeI Resolution { get; }

    IMediaContext MediaContext { get; }

    IMediaProvider MediaProvider { get; }

    WorkOperation ShowContentOp { get; }

    float ResolutionScale { get; }

    ICanvasSettings Settings { get; }

    ISystemInfo SystemInfo { get; }

    IAnnotationSerializer AnnotationSerializer { get; }
}
