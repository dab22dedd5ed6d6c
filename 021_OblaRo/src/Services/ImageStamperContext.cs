/*
 * Singleton canvas view-model context for the image stamper. It passes the work list, factories
 * and services through to the shared canvas context. The first, third and seventh base constructor
 * arguments are passed as null. Unlike the services here, it takes IOblaRoContext directly rather
 * than through Lazy.
 */
using OblaRo.ViewModels;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IImageStamperContext))]
public class ImageStamperContext : CanvasViewModelContext, IImageStamperContext
{
    public ImageStamperContext
    (
        IWorkList workList,
        Func<ITimelineViewModel> timelineModelFactory,
        Func<Drawing.ICanvasList, Drawing.ICanvasRenderer> canvasRendererFactory,
        Func<Presentation.Composition.IPresentationHost> hostFactory,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        Media.IMediaContext mediaContext,
        Threading.IPresentationDispatcher dispatcher,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext
    )
    : base(null, workList, null, timelineModelFactory, canvasRendererFactory, hostFactory, null, dropListenerFactory, undoServiceFactory, clipboard, navigationService, mediaContext, dispatcher, commandManager, oblaRoContext)
    {
    }
}
