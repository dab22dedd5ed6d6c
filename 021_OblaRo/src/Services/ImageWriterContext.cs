/*
 * Supplies the canvas context for image-writer view models, registered as one shared instance. It
 * hands its services to the base context and overrides how canvases are sized: the resolution is
 * the requested pixel size unchanged, the aspect follows the last canvas item, and the maximum
 * vertical resolution is 6600.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;

using System;
using System.Linq;

namespace OblaRo.Services
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IImageWriterContext))]
    public class ImageWriterContext : CanvasViewModelContext, IImageWriterContext
    {
        /// <summary>
        /// Two base arguments are passed as null, and the presentation settings are read from
        /// oblaRoContext.AppSettings, so oblaRoContext must be set before construction.
        /// </summary>
        public ImageWriterContext(
            IWorkList workList,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IPresentationHost> hostFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IClipboard clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IImageWriterDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
            : base(
                  oblaRoContext.AppSettings.Presentation,
                  workList,
                  null,
                  timelineModelFactory,
                  canvasRendererFactory,
                  hostFactory,
                  null,
                  dropListenerFactory,
                  undoServiceFactory,
                  clipboard,
                  navigationService,
                  mediaContext,
                  dispatcher,
                  commandManager,
                  oblaRoContext)
        {
        }

        /// <summary>
        /// Returns the pixel size converted by ToSizeI, with no search for a nearest resolution.
        /// </summary>
        protected override SizeI GetNearestResolution(Size pixelSize)
            => pixelSize.ToSizeI();

        protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        {
            // With no items, LastOrDefault gives null and the base aspect is used; with items A
            // and B, B's available size gives the aspect.
            var last = items.LastOrDefault();
            return last != null ? last.AvailableSize.Aspect : base.GetPreferredAspect(items);
        }

        protected override float MaxVerticalResolution => 6600f;
    }
}
