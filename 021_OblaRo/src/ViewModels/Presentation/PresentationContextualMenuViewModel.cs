using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Presentation;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;

using System.ComponentModel;
using BlendMode = OblaRo.Drawing.BlendMode;
using Color = OblaRo.Drawing.Color;
using Colors = OblaRo.Drawing.Colors;





namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Represents a contextual menu for a presentation display.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPresentationContextualMenuViewModel))]
public class PresentationContextualMenuViewModel : ContextualMenuViewModel, IPresentationContextualMenuViewModel
{
  private ICanvasDrawing _activeContent;
  private ObsidianMenuContext _obsidianContent;

  /// <summary>
  /// Initializes a new instance of the <see cref="PresentationContextualMenuViewModel"/> class.
  /// </summary>
  /// <param name="target">The presentation display.</param>
  /// <param name="viewModelContext">The <see cref="IViewModelContext"/> that governs the view model.</param>
  public PresentationContextualMenuViewModel (IViewModel target, IViewModelContext viewModelContext) : base(target, viewModelContext)
  { }





  /// <summary>
  /// Sets the current canvas drawing's blend mode to the specified <see cref="BlendMode"/>.
  /// </summary>
  /// <param name="blendMode">The new <see cref="BlendMode"/>.</param>
  public void SetBlendMode (BlendMode blendMode)
  {
    // Either the active content or its style may be null. In both cases the call does nothing.
    var contentStyle = ActiveContent?.Style;
    if (contentStyle != null)
      contentStyle.BlendMode = blendMode;
  }

  /// <summary>
  /// Adds the specified <see cref="Effect"/> to the current canvas drawing.
  /// </summary>
  /// <param name="effect">The <see cref="Effect"/> to add.</param>
  public void AddEffect (Effect effect)
  {
    // With no active content the effect is dropped without any error.
    ActiveContent?.Effects.Add(effect);
  }

  /// <summary>
  /// Clears all <see cref="Effect">effects</see> from the current canvas drawing.
  /// </summary>
  public void ClearEffects ()
  {
    ActiveContent?.Effects.Clear();
  }





  /// <summary>
  /// Calls <see cref="M:ContextualMenuViewModel.PrepareForShow"/> and returns a
  /// <see cref="System.Boolean"/> indicating whether or not the <see langword="ContextualMenuViewModel"/> should be shown.
  /// </summary>
  /// <returns><see langword="true"/> if the context menu should be shown; otherwise <see langword="false"/>.</returns>
  protected override bool PrepareForShowOverride ()
  {
    // don't present on the presentation display itself
    if (Target is IPresentationDisplayViewModel)
      return false;

    // In Obsidian mode the menu always shows. It is driven by a snapshot, not by the topmost
    // drawing.
    if (Globals.HasFeature_Obsidian)
    {
      // capture and clear the pending indicator handle
      var ph = Target.PendingIndicatorHandle;
      // Clearing the handle here means it is handed to only one capture.
      Target.PendingIndicatorHandle = null;
      ActiveContent = null; // the Obsidian menu is driven by this snapshot, not a drawing
      ObsidianContent = ObsidianMenuContext.Capture(Target, ph);
      return true;
    }

    // The order of ContextualContent decides which drawing wins. Content that is mid-interaction
    // is skipped.
    var topContent = Target.ContextualContent.FirstOrDefault(v => !v.IsInteracting);

    // A part owned by an annotation is replaced by that annotation, so color and opacity edits
    // apply to the whole annotation.
    if (topContent is IHasOwner ho && ho.Owner is Annotation annotation)
      topContent = annotation;

    ActiveContent = topContent;
    // With no candidate content the menu is not shown.
    return (topContent != null);
  }

  /// <summary>
  /// Gets the underlying presentation display for which this view model is the
  /// context menu.
  /// </summary>
  /// <value>The <see cref="ICanvasViewModel"/> that this context menu represents.</value>
  public new ICanvasViewModel Target => (ICanvasViewModel) base.Target;

  /// <summary>
  /// Clears the target's contextual visual when the menu is closed in Obsidian mode.
  /// </summary>
  public void MenuClosed ()
  {
    if (Globals.HasFeature_Obsidian)
      Target.ContextualVisualId = null;
  }





  /// <summary>
  /// Gets or sets the target <see cref="ICanvasDrawing"/> that receives the action.
  /// </summary>
  /// <value>An <see cref="ICanvasDrawing"/>, defualt <see langword="null"/>.</value>
  public ICanvasDrawing ActiveContent
  {
    get => _activeContent;
    set
    {
      // Dependent notifications are raised only when the value actually changed.
      if (Notifier.SetProperty(ref _activeContent, value))
      {
        OnActiveContentChanged();
        OnPropertyChanged(nameof(ActiveContent));
      }
    }
  }

  /// <summary>
  /// The Obsidian menu's captured context; used instead of the ActiveContent drawing
  /// for the Obsidian UI.
  /// </summary>
  public ObsidianMenuContext ObsidianContent
  {
    get => _obsidianContent;
    private set
    {
      if (Notifier.SetProperty(ref _obsidianContent, value))
      {
        // Shares the dependent notifications with ActiveContent because the derived properties
        // read one or the other depending on the feature flag.
        OnActiveContentChanged();
        OnPropertyChanged(nameof(ObsidianContent));
      }
    }
  }

  private void OnActiveContentChanged ()
  {
    // Every property derived from ActiveContent or ObsidianContent must be listed here, or
    // bindings will show stale values after the menu retargets.
    OnPropertyChanged(nameof(Annotation));
    OnPropertyChanged(nameof(AnnotationDisplayName));
    OnPropertyChanged(nameof(ActiveColor));
    OnPropertyChanged(nameof(ActiveOpacity));
    OnPropertyChanged(nameof(IsAnnotation));
    OnPropertyChanged(nameof(IsCanvas));
    OnPropertyChanged(nameof(IsColorable));
    OnPropertyChanged(nameof(IsEditable));
    // Obsidian shape-handle menu state — derived from ObsidianContent.
    OnPropertyChanged(nameof(IsVertexMenu));
    OnPropertyChanged(nameof(CanRemovePoint));
  }

  /// <summary>
  /// True when the Obsidian menu is for a shape vertex.
  /// </summary>
  public bool IsVertexMenu => ObsidianContent?.IsVertexMenu ?? false;

  /// <summary>
  /// True when the Obsidian menu's context allows removing a point.
  /// </summary>
  public bool CanRemovePoint => ObsidianContent?.CanRemovePoint ?? false;

  /// <summary>
  /// Adds a point to the menu's editable shape; no-op without an Obsidian context.
  /// </summary>
  public void AddPoint () => ObsidianContent?.AddPoint();

  /// <summary>
  /// Removes the menu's vertex; no-op without an Obsidian context.
  /// </summary>
  public void RemovePoint () => ObsidianContent?.RemovePoint();

  /// <summary>
  /// Gets the <see cref="Annotation"/> that is the target of the contextual menu, or
  /// <see langword="null"/> if no annotation is selected.
  /// </summary>
  /// <value>An <see cref="Annotation"/>, default <see langword="null"/>.</value>
  public Annotation Annotation => ActiveContent as Annotation;

  /// <summary>
  /// Gets the selected annotation's display name; otherwise <see langword="null"/>.
  /// </summary>
  /// <value>The <see cref="string"/> display name, default <see langword="null"/>.</value>
  public string AnnotationDisplayName
    => Globals.HasFeature_Obsidian ? ObsidianContent?.DisplayName : Annotation?.DisplayName;

  /// <summary>
  /// Gets a value indicating whether an <see cref="Annotation"/> is selected.
  /// </summary>
  /// <value><see langword="true"/> if an annotation is selected; otherwise <see langword="false"/>.</value>
  public bool IsAnnotation => Globals.HasFeature_Obsidian ? (ObsidianContent != null) : (Annotation != null);

  /// <summary>
  /// Gets a value indicating whether the display content is the display canvas.
  /// </summary>
  /// <value><see langword="true"/> if the display content is the displa canvas; otherwise <see langword="false"/>.</value>
  public bool IsCanvas => ActiveContent is Canvas;

  /// <summary>
  /// Gets a value indicating whether the color commands should be enabled for the
  /// current active content — synonymous with <see cref="IsColorable"/>.
  /// </summary>
  /// <value><see langword="true"/> if color commands should be enabled; otherwise <see langword="false"/>.</value>
  public bool IsEditable => IsColorable;

  /// <summary>
  /// Gets a value indicating whether the selected annotation has a predominant color.
  /// </summary>
  /// <value><see langword="true"/> if the selected annotation's predominant color can be edited; otherwise <see langword="false"/>.</value>
  public bool IsColorable
    => Globals.HasFeature_Obsidian ? (ObsidianContent?.IsColorable ?? false) : (Annotation?.Style.CanEditPredominantColor ?? false);

  /// <summary>
  /// Gets or sets the selected <see cref="Annotation"/>'s color.
  /// </summary>
  /// <value>The selected <see cref="Annotation"/>'s <see cref="Color"/>.</value>
  public Color ActiveColor
  {
    // Black is shown when nothing is selected.
    get => Globals.HasFeature_Obsidian ? (ObsidianContent?.GetColor() ?? Colors.Black) : (Annotation?.Style.PredominantColor ?? Colors.Black);
    set
    {
      if (Globals.HasFeature_Obsidian)
      {
        ObsidianContent?.SetColor(value);
        // No undo action is added on this path. Only the change notification is raised.
        OnPropertyChanged(nameof(ActiveColor));
        return;
      }

      var annotation = Annotation;

      // IsColorable also covers the case where the predominant color cannot be edited.
      if (annotation == null || !IsColorable)
        return;

      // The style is snapshotted before any write so the undo change can restore it. Moving this
      // below the assignments would record the new color as the old one.
      var old = annotation.Style.ToDataObject();

      // A filled style colors its fill and its stroke brush separately. Each is set only if it
      // allows editing, so a style with a fixed stroke keeps that stroke.
      if (annotation.Style is FilledStyle fs)
      {
        if (fs.Fill?.CanEditPredominantColor == true)
          fs.Fill.PredominantColor = value;

        if (fs.Stroke?.Brush?.CanEditPredominantColor == true)
          fs.Stroke.Brush.PredominantColor = value;
      }
      else
        annotation.Style.PredominantColor = value;

      // The change pairs the pre-edit snapshot with the annotation's current style.
      var change = CanvasChange.CreateStyleChange(annotation, old);
      var action = new UserAction(UserActionType.AnnotationChangedColor, annotation.DisplayName);
      PresentationModel.AddUndoAction(change, action);
      OnPropertyChanged(nameof(ActiveColor));
    }
  }

  /// <summary>
  /// Gets or sets the selected <see cref="Annotation"/>'s opacity.
  /// </summary>
  /// <value>The selected <see cref="Annotation"/>'s opacity.</value>
  public float ActiveOpacity
  {
    // 1 is reported when nothing is selected or the style is null.
    get => Globals.HasFeature_Obsidian ? (ObsidianContent?.GetOpacity() ?? 1f) : (Annotation?.Style?.Opacity ?? 1f);
    set
    {
      if (Globals.HasFeature_Obsidian)
      {
        ObsidianContent?.SetOpacity(value);
        OnPropertyChanged(nameof(ActiveOpacity));
        return;
      }

      // Unlike ActiveColor, there is no IsColorable check, so any selected annotation accepts an
      // opacity.
      var annotation = Annotation;

      if (annotation == null)
        return;

      // The snapshot must precede the write so undo restores the prior opacity.
      var old = annotation.Style.ToDataObject();

      // The value is stored as given, with no clamping here.
      annotation.Style.Opacity = value;

      var change = CanvasChange.CreateStyleChange(annotation, old);
      var action = new UserAction(UserActionType.AnnotationChangedOpacity, annotation.DisplayName);
      PresentationModel.AddUndoAction(change, action);
      OnPropertyChanged(nameof(ActiveOpacity));
    }
  }

  /// <summary>
  /// Gets or sets the underlying presentation's <see cref="ITimeline.Speed">playback speed</see>.
  /// </summary>
  /// <value>The underlying presentation's <see cref="ITimeline.Speed">playback speed</see>.</value>
  public float PlaybackSpeed
  {
    // In Obsidian mode the speed is read through ObsidianMenuContext rather than from the
    // content's timeline.
    get => Globals.HasFeature_Obsidian ? ObsidianMenuContext.GetPlaybackSpeed(Target) : Target.Content.Timeline.Speed;
    set
    {
      if (Globals.HasFeature_Obsidian)
      {
        ObsidianMenuContext.SetPlaybackSpeed(Target, value);
        return;
      }

      var timeline = Target.Content.Timeline;

      // The speed is applied only while the timeline is running. A set made while paused is
      // ignored.
      if (!timeline.IsPaused)
        timeline.ContinuouslySeek(value);
    }
  }

  /// <summary>
  /// Gets the underlying presentation model.
  /// </summary>
  /// <value>The underlying <see cref="IPresentationViewModel"/> that contains this annotation's content.</value>
  public IPresentationViewModel PresentationModel
    => (IPresentationViewModel) Target;
}
