using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public partial class CanvasViewModelContext
{
  /// <summary>
  /// A context without settings of its own gets fresh default canvas settings, so the panes it
  /// serves can change them without touching the presentation's.
  /// </summary>
  protected CanvasViewModelContext(
    ICanvasSettings settings,
    IWorkList workList,
    Func<ITuningViewModel> tuningModelFactory,
    Func<ITimelineViewModel> timelineModelFactory,
    Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
    Func<IPresentationHost> hostFactory,
    Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
    Func<IDragDropListener> dropListenerFactory,
    Func<IUndoService> undoServiceFactory,
    IClipboard clipboard,
    INavigationService navigationService,
    IMediaContext mediaContext,
    IDispatcher dispatcher,
    ICommandManager commandManager,
    IOblaRoContext oblaRoContext)
    : base(contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService, dispatcher,
           commandManager, oblaRoContext)
  {
    Settings = settings ?? CreateDefaultSettings();
    _tuningModelFactory = tuningModelFactory;
    _timelineModelFactory = timelineModelFactory;
    _canvasRendererFactory = canvasRendererFactory;
    _hostFactory = hostFactory;
    MediaContext = mediaContext;
    ShowContentOp = new WorkOperation("Show canvas content", workList);
    ViewModelsInternal = new ObservableList<ICanvasViewModel>();
  }

  /// <summary>
  /// Sizes the shared canvas for the panes that are shown: the largest size of the preferred
  /// aspect that fits them all, and the nearest media resolution for it. Panes report their sizes
  /// from several threads, so this runs on the thread pool, serialised by the sync lock.
  /// </summary>
  protected Task UpdateSize()
  {
    using (TimedLocker.Lock(SyncLock, true))
    {
      var items = VisibleViewModels.ToReadOnly();

      if (TryGetLargestFittedSize(items, out var size, out _))
      {
        Size = size;
      }

      if (TryGetPreferredResolution(items, out var resolution))
      {
        Resolution = resolution;
      }

      UpdateHostResolutions(items);
    }

    return Task.CompletedTask;
  }

  private static CanvasSettings CreateDefaultSettings()
  {
    var settings = new CanvasSettings();
    settings.SetDefaults();
    return settings;
  }
}
