/*
 * Serves as a singleton canvas context for the designation editor, forwarding all injected
 * services to its base with no canvas settings. It sizes the canvas from the first item's first
 * audiovisual media, falling back to 4:3, and caps vertical resolution at 480.
 */
using OblaRo.Drawing;
using OblaRo.Presentation.Composition;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IDesignationEditorContext))]
public class DesignationEditorContext : CanvasViewModelContext, IDesignationEditorContext
{
  #region Constructors

  /// <summary>
  /// Passes null for the canvas settings and forwards every other dependency unchanged.
  /// </summary>
  public DesignationEditorContext(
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
    IMainThreadDispatcher dispatcher,
    ICommandManager commandManager,
    IOblaRoContext oblaRoContext)
    : base(
      (ICanvasSettings)null,
      workList,
      tuningModelFactory,
      timelineModelFactory,
      canvasRendererFactory,
      hostFactory,
      contextualMenuModelFactory,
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

  #endregion

  #region Methods

  protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
  {
    // Only the first item is consulted; an empty list yields null, and the null-conditional chain
    // then gives null media and the 4:3 fallback.
    var item = items.FirstOrDefault();
    // Descendant media drawings other than AudiovisualDrawing are ignored.
    var media = item?.Content.DescendantMediaDrawings.OfType<AudiovisualDrawing>().FirstOrDefault()?.Media;
    if (media is not null)
      return media.Size.Aspect;

    return Aspect.Ratio4x3;
  }

  #endregion

  #region Properties

  protected override float MaxVerticalResolution { get; } = 480;

  #endregion
}
