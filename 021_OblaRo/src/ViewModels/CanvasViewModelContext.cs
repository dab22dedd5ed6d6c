/*
 * Holds the shared state for a group of canvas view models: the registered models, the chosen
 * render resolution and the canvas size. Registering or unregistering a model subscribes or
 * unsubscribes its resolution and visibility events, and each of these changes queues UpdateSize
 * on the thread pool. The sizing helpers share one approach. They pick a preferred aspect, then
 * shrink a size of that aspect until it fits every usable model's available resolution. The result
 * is either returned as a fitted size or scaled and snapped to a supported resolution through the
 * media context.
 */
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ICanvasViewModelContext))]
public partial class CanvasViewModelContext : ViewModelContext, ICanvasViewModelContext
{
  /// <summary>
  /// Renderer factory keyed by the owning canvas list; CreateRenderer invokes it without a null
  /// check, unlike the tuning and timeline factories.
  /// </summary>
  private readonly Func<ICanvasList, ICanvasRenderer> _canvasRendererFactory;
  private readonly Func<ITuningViewModel> _tuningModelFactory;
  private readonly Func<ITimelineViewModel> _timelineModelFactory;
  private readonly Func<IPresentationHost> _hostFactory;

  private SizeI _resolution;
  private Size  _size;

  /// <summary>
  /// Both events of each pair are raised together, after the backing field already holds the new
  /// value, so handlers of the "Changing" event see the updated property too.
  /// </summary>
  public event EventHandler<ValueChangeEventArgs<SizeI>> ResolutionChanging;
  public event EventHandler<ValueChangeEventArgs<SizeI>> ResolutionChanged;
  public event EventHandler<ValueChangeEventArgs<Size>>  SizeChanging;
  public event EventHandler<ValueChangeEventArgs<Size>>  SizeChanged;

  /// <summary>
  /// Forwards every dependency to the fuller constructor, passing null as its first argument.
  /// </summary>
  public CanvasViewModelContext(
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
    IViewModelThreadDispatcher dispatcher,
    ICommandManager commandManager,
    IOblaRoContext oblaRoContext) : this(null, workList, tuningModelFactory, timelineModelFactory, canvasRendererFactory, hostFactory, contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService, mediaContext, dispatcher, commandManager, oblaRoContext) { }

  public ICanvasRenderer CreateRenderer(ICanvasList owner)
  {
    return _canvasRendererFactory(owner);
  }

  public IPresentationHost CreateHost()
  {
    return _hostFactory();
  }

  public ITimelineViewModel CreateTimelineModel()
  {
    // Returns null when no timeline factory was supplied, rather than throwing.
    return _timelineModelFactory?.Invoke();
  }

  public ITuningViewModel CreateTuningModel()
  {
    return _tuningModelFactory?.Invoke();
  }

  public void RegisterViewModel(ICanvasViewModel viewModel)
  {
    // Handlers are attached only when TryAdd reports success and detached only when Remove does,
    // so subscriptions stay paired with list membership.
    if (ViewModelsInternal.TryAdd(viewModel))
    {
      OnViewModelRegistered(viewModel);
    }
  }

  public void UnregisterViewModel(ICanvasViewModel viewModel)
  {
    if (ViewModelsInternal.Remove(viewModel))
    {
      OnViewModelUnregistered(viewModel);
    }
  }

  /// <summary>
  /// Takes the largest aspect among shown models by Aspect's own ordering. If none is shown, or
  /// that maximum is empty, it falls back to the first model's aspect, and to 16:9 when the list is
  /// empty.
  /// </summary>
  protected virtual Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
  {
    var preferred = items
      .Where(i => i.IsShown)
      .Select(i => i.AvailableResolution.Aspect)
      .DefaultIfEmpty(Aspect.Empty)
      .Max();

    if (!preferred.IsEmpty)
    {
      return preferred;
    }

    var firstItem = items.FirstOrDefault();
    return firstItem == null ? Aspect.Ratio16x9 : firstItem.AvailableResolution.Aspect;
  }

  public static bool LiveHostsFollowDisplayResolution { get; set; }

  /// <summary>
  /// Starts from a 1-pixel-high size of the preferred aspect and fits it within each usable model's
  /// bounds in turn. For example, with 16:9, bounds of 1920x1080 then 1280x800 give 1920x1080 and
  /// then 1280x720. Returns false when no model had usable bounds, leaving pixelSize at its
  /// default.
  /// </summary>
  protected bool TryGetLargestFittedSize(IReadOnlyArray<ICanvasViewModel> items, out Size pixelSize, out Aspect aspect)
  {
    pixelSize = default;
    aspect = Aspect.Empty;
    if (items.Count == 0)
    {
      return false;
    }

    aspect = GetPreferredAspect(items);
    var size = new Size(aspect.Ratio, 1);
    var hasResolution = false;
    foreach (var item in items)
    {
      var availableResolution = new Extent(item.AvailableResolution);
      if (availableResolution.IsEmpty)
      {
        continue;
      }

      // Presentation displays reporting fewer than 128 vertical pixels are ignored so they don't
      // drag the shared size down.
      if (item is IPresentationDisplayViewModelBase && availableResolution.Height < 128)
      {
        continue;
      }

      var newSize = new Extent(size).FitWithinBounds(availableResolution);
      size = newSize.Size;
      hasResolution = true;
    }

    pixelSize = size;
    return hasResolution;
  }

  protected virtual void UpdateHostResolutions(IReadOnlyArray<ICanvasViewModel> items) {}

  /// <summary>
  /// Uses the same fitting loop as TryGetLargestFittedSize. It then scales by ResolutionScale and
  /// snaps the result to a resolution the media context supports.
  /// </summary>
  protected virtual bool TryGetPreferredResolution(IReadOnlyArray<ICanvasViewModel> items, out SizeI resolution)
  {
    resolution = default;
    if (items.Count == 0)
    {
      return false;
    }

    var aspect  = GetPreferredAspect(items);
    var size    = new Size(aspect.Ratio, 1);
    var dpiScale = new Vector(1f);
    var hasResolution = false;
    foreach (var item in items)
    {
      var availableResolution = new Extent(item.AvailableResolution);
      if (availableResolution.IsEmpty)
      {
        continue;
      }

      if (item is IPresentationDisplayViewModelBase && availableResolution.Height < 128)
      {
        continue;
      }

      var newSize = new Extent(size).FitWithinBounds(availableResolution);
      size     = newSize.Size;
      hasResolution = true;
      // Overwritten on each counted model, so the DPI scale of the last counted model is the one
      // compared below; it falls back to 1 when that model isn't shown on a display.
      dpiScale = ((item as IPresentationViewModel)?.ShownOn)?.DpiScale ?? new Vector(1f);
    }

    var resolutionScale = ResolutionScale;
    var canvasDpiMin    = 0.1f;

    // When both the display DPI scale and ResolutionScale fall below 0.1, the scale is raised to
    // 0.1 so the size is never multiplied down to almost nothing.
    if (Math.Max(dpiScale.Y, resolutionScale) < canvasDpiMin)
    {
      resolutionScale = canvasDpiMin;
    }

    if (!hasResolution)
    {
      return false;
    }

    // The guard holds because the loop only fits into non-empty bounds and the scale is at least
    // 0.1 whenever the DPI scale is also small.
    size *= resolutionScale;
    Guard.IsFalse(size.IsEmpty, "size is empty");
    resolution = GetNearestResolution(size);
    return true;
  }

  protected virtual SizeI GetNearestResolution(Size pixelSize)
  {
    // Height is rounded to an integer. The threshold and the vertical and pixel-count limits all
    // come from the canvas settings.
    return MediaContext.GetNearestResolution(pixelSize.Height.ToInt32(), pixelSize.Aspect, Settings.ResolutionChangeThreshold, Settings.MinVerticalResolution, Settings.MaxVerticalResolution, Settings.MediaMaxPixelCount);
  }

  protected virtual void OnViewModelRegistered(ICanvasViewModel viewModel)
  {
    viewModel.AvailableResolutionChanged += HandleAvailableResolutionChanged;
    viewModel.VisibleChanged             += HandleVisibleChanged;
    // HandleFaulted is chained so a failing UpdateSize on the pool thread is handled instead of
    // being left unobserved.
    TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted();
  }

  protected virtual void OnViewModelUnregistered(ICanvasViewModel viewModel)
  {
    viewModel.AvailableResolutionChanged -= HandleAvailableResolutionChanged;
    viewModel.VisibleChanged             -= HandleVisibleChanged;
    TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted();
  }

  private void HandleAvailableResolutionChanged(object sender, EventArgs e)
  {
    TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted();
  }

  private void HandleVisibleChanged(object sender, EventArgs e)
  {
    TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted();
  }

  protected ObservableList<ICanvasViewModel> ViewModelsInternal { get; }

  protected virtual float MinVerticalResolution => 360;
  protected virtual float MaxVerticalResolution => 1440;

  /// <summary>
  /// Filters on readiness and IsVisible, whereas the aspect choice above filters on IsShown.
  /// </summary>
  public IEnumerable<ICanvasViewModel> VisibleViewModels => ViewModelsInternal.ReadOnly.Where(p => p.IsViewReady && p.IsVisible);
  public IReadOnlyObservableList<ICanvasViewModel> ViewModels => ViewModelsInternal;

  public IMediaContext MediaContext { get; }

  public WorkOperation ShowContentOp { get; }

  public ISystemInfo SystemInfo => OblaRoContext.SystemInfo;

  public SizeI Resolution
  {
    get => _resolution;
    private set
    {
      // Scales the whole size, not just the height, so the aspect survives. With the defaults,
      // 640x300 becomes 768x360 and 3840x2160 becomes 2560x1440.
      float minVerticalResolution = MinVerticalResolution;
      float maxVerticalResolution = MaxVerticalResolution;
      if (value.Height < minVerticalResolution)
      {
        value *= minVerticalResolution / value.Height;
      }
      else if (value.Height > maxVerticalResolution)
      {
        value *= maxVerticalResolution / value.Height;
      }

      SizeI oldValue = default;
      // Returns early when the clamped value equals the current one, so no events fire for an
      // unchanged resolution.
      if (!Notifier.SetProperty(ref _resolution, value, ref oldValue))
      {
        return;
      }

      var args = new ValueChangeEventArgs<SizeI>(value, oldValue);
      Notifier.RaiseEvent(ResolutionChanging, args);
      Notifier.RaiseEvent(ResolutionChanged, args);
      OnPropertyChanged(nameof(Resolution));
    }
  }

  public Size Size
  {
    get => _size;
    private set
    {
      Size oldValue = default;
      if (!Notifier.SetProperty(ref _size, value, ref oldValue))
      {
        return;
      }

      var args = new ValueChangeEventArgs<Size>(value, oldValue);
      Notifier.RaiseEvent(SizeChanging, args);
      Notifier.RaiseEvent(SizeChanged, args);
      OnPropertyChanged(nameof(Size));
    }
  }

  /// <summary>
  /// Multiplier applied to the fitted size before snapping; overridable, 1 by default.
  /// </summary>
  public virtual float ResolutionScale => 1f;

  public ICanvasSettings Settings { get; }
  public IMediaProvider MediaProvider => MediaContext.MediaProvider;
  public IAnnotationSerializer AnnotationSerializer => MediaContext.AnnotationSerializer;
}
