/*
 * Drives a presentation dashboard that shows the current designation, its highlighter, the
 * transcript line at the playhead, and elapsed, remaining and fraction figures for both the
 * current scene and the whole script. Globals.HasFeature_Obsidian picks one of two paths. Under
 * Obsidian, the scene comes from IPresentationContext events and progress from
 * TryGetPresentationProgress, with a 100 ms timer keeping figures fresh during a scene hold.
 * Otherwise scene and progress are read from the active ScriptCanvas timelines. Both paths run
 * through UpdateProgress on position, content, hold and scene changes, and both throttle
 * transcript-line lookups to one per 0.25 s of position movement.
 */
using System.ComponentModel;
using System.Timers;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using Timer = System.Timers.Timer;
using SystemTimeSpan = System.TimeSpan;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;

namespace OblaRo.ViewModels.Designations;

/// <summary>
///   Represents a canvas view model for showing designation details.
/// </summary>
[ServiceRegistration(typeof(IDesignationDashboardViewModel), CreationPolicy.Singleton)]
public class DesignationDashboardViewModel : CanvasViewModel, IDesignationDashboardViewModel
{
  private readonly IPresentationContext   _presentationContext;
  /// <summary>
  /// Created on the first hold by SyncHoldTicker and reused afterwards; later holds only start and
  /// stop this same instance.
  /// </summary>
  private Timer?                          _holdTimer;
  /// <summary>
  /// At 100 ms, an active hold triggers up to ten progress refreshes per second.
  /// </summary>
  private static readonly SystemTimeSpan  HoldTickInterval = SystemTimeSpan.FromMilliseconds(100);

  private float _scenePercentComplete;
  private float _scriptPercentComplete;

  private TranscriptLine?      _currentLine;
  private ISceneAnimation?     _currentScene;
  /// <summary>
  /// Position of the last full transcript lookup, used by the throttle in GetCurrentLine and
  /// GetCurrentLineObsidian; set back to zero whenever the Obsidian scene changes.
  /// </summary>
  private SystemTimeSpan       _currentLineRefreshLastPosition;
  private SystemTimeSpan?      _sceneTimeElapsed;
  private SystemTimeSpan?      _sceneTimeRemaining;
  private SystemTimeSpan?      _sceneDuration;
  private SystemTimeSpan?      _scriptTimeElapsed;
  private SystemTimeSpan?      _scriptTimeRemaining;
  private SystemTimeSpan?      _scriptDuration;
  private Highlighter?         _currentHighlighter;
  /// <summary>
  /// Obsidian scene and its index, where -1 means none; RefreshObsidianScene compares against both
  /// to skip refreshes when nothing changed.
  /// </summary>
  private ISceneRecord?        _obsidianScene;
  private int                  _obsidianSceneIndex = -1;

  /// <summary>
  /// Throttle window: with the last lookup at 10.0 s, a position of 10.2 s differs by 0.2 &lt; 0.25
  /// and returns the cached line, while 10.3 s runs a new lookup.
  /// </summary>
  private readonly SystemTimeSpan _currentLineRefreshInterval = SystemTimeSpan.FromSeconds(0.25);

  /// <summary>
  ///   Gets the current transcript line.
  /// </summary>
  public TranscriptLine? CurrentLine
  {
    get => _currentLine;
    set
    {
      // The notifications below are raised even when the value is unchanged, because
      // CurrentDesignation, SceneDisplayName and HasSceneRecord are computed and bindings must
      // re-read them.
      Notifier.SetProperty(ref _currentLine, value);
      OnPropertyChanged(nameof(CurrentDesignation));
      OnPropertyChanged(nameof(SceneDisplayName));
      OnPropertyChanged(nameof(HasSceneRecord));
    }
  }

  /// <summary>
  ///   Gets the transcript toolkit associated with the view model.
  /// </summary>
  public ITranscriptToolkit? TranscriptToolkit { get; }

  /// <summary>
  ///   Gets the current scene.
  /// </summary>
  public ISceneAnimation? CurrentScene
  {
    get => _currentScene;
    set => Notifier.SetProperty(ref _currentScene, value);
  }

  /// <summary>
  ///   Gets the current designation.
  /// </summary>
  public Designation? CurrentDesignation
  {
    get
    {
      // Outside Obsidian the designation comes from the scene animation; under Obsidian it comes
      // from the scene record's attachment. Either yields null when the object is not of the
      // expected type.
      if (!Globals.HasFeature_Obsidian)
        return (CurrentScene as DesignationAnimation)?.Designation;
      return (_obsidianScene as IRecordWithAttachment)?.Attachment as Designation;
    }
  }

  /// <summary>
  ///   Gets the current highlighter.
  /// </summary>
  public Highlighter? CurrentHighlighter
  {
    get => _currentHighlighter;
    set
    {
      // SetProperty returns false when the value is unchanged, which skips the extra
      // notifications.
      if (!Notifier.SetProperty(ref _currentHighlighter, value))
        return;

      OnPropertyChanged(nameof(HasHighlighter));
      OnPropertyChanged(nameof(CurrentHighlighter));
    }
  }

  /// <summary>
  ///   Gets a value indicating whether the current highlighter is defined.
  /// </summary>
  public bool HasHighlighter => CurrentHighlighter is not null;

  /// <summary>
  ///   Gets a value indicating whether the current designation is attached to a media source record.
  /// </summary>
  public bool HasSceneRecord =>
      Globals.HasFeature_Obsidian
        ? _obsidianScene is not null
        : (CurrentScene as MediaAnimation)?.Record is ISceneRecord;

  /// <summary>
  ///   Gets the display name of the current media record.
  /// </summary>
  public string SceneDisplayName
  {
    get
    {
      ISceneRecord? scene = Globals.HasFeature_Obsidian
        ? _obsidianScene
        : (CurrentScene as MediaAnimation)?.Record as ISceneRecord;
      // A missing or phantom scene shows an empty name rather than a barcode.
      if (scene is null || scene.IsPhantom)
        return string.Empty;
      return scene.Barcode;
    }
  }

  /// <summary>
  ///   Gets the elapsed time within the current designation.
  /// </summary>
  public SystemTimeSpan? SceneTimeElapsed
  {
    get => _sceneTimeElapsed;
    set
    {
      // As in the other scene setters, an unchanged value returns early and raises no further
      // notification.
      if (!Notifier.SetProperty(ref _sceneTimeElapsed, value))
        return;

      OnPropertyChanged(nameof(SceneTimeElapsed));
    }
  }

  /// <summary>
  ///   Gets the time remaining within the current designation.
  /// </summary>
  public SystemTimeSpan? SceneTimeRemaining
  {
    get => _sceneTimeRemaining;
    set
    {
      if (!Notifier.SetProperty(ref _sceneTimeRemaining, value))
        return;

      OnPropertyChanged(nameof(SceneTimeRemaining));
    }
  }

  /// <summary>
  ///   Gets the total duration of the current designation.
  /// </summary>
  public SystemTimeSpan? SceneDuration
  {
    get => _sceneDuration;
    set
    {
      if (!Notifier.SetProperty(ref _sceneDuration, value))
        return;

      OnPropertyChanged(nameof(SceneDuration));
    }
  }

  /// <summary>
  ///   Gets the percentage of the current designation that has been played.
  /// </summary>
  public float ScenePercentComplete
  {
    get => _scenePercentComplete;
    set
    {
      if (!Notifier.SetProperty(ref _scenePercentComplete, value))
        return;

      OnPropertyChanged(nameof(ScenePercentComplete));
    }
  }

  /// <summary>
  ///   Gets the elapsed time within the entire playback sequence.
  /// </summary>
  public SystemTimeSpan? ScriptTimeElapsed
  {
    get => _scriptTimeElapsed;
    set => Notifier.SetProperty(ref _scriptTimeElapsed, value);
  }

  /// <summary>
  ///   Gets the remaining time within the entire playback sequence.
  /// </summary>
  public SystemTimeSpan? ScriptTimeRemaining
  {
    get => _scriptTimeRemaining;
    set => Notifier.SetProperty(ref _scriptTimeRemaining, value);
  }

  /// <summary>
  ///   Gets the total time within the entire playback sequence.
  /// </summary>
  public SystemTimeSpan? ScriptDuration
  {
    get => _scriptDuration;
    set => Notifier.SetProperty(ref _scriptDuration, value);
  }

  /// <summary>
  ///   Gets the percentage of the playback sequence that has been played.
  /// </summary>
  public float ScriptPercentComplete
  {
    get => _scriptPercentComplete;
    set => Notifier.SetProperty(ref _scriptPercentComplete, value);
  }

  /// <summary>
  ///   Gets the command parameter for the Stop Presenting command.
  /// </summary>
  public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } = new StopPresentingCommandParameter
                                                                                        {
                                                                                            DoNotBlankFirst = true
                                                                                        };


  /// <inheritdoc />
  public override bool IsInputFocusable => true;

  /// <summary>
  ///   Initializes a new instance of the <see cref="DesignationDashboardViewModel" /> type.
  /// </summary>
  /// <param name="transcriptToolkit"> The transcript toolkit. </param>
  /// <param name="presentationContext"> The presentation context. </param>
  public DesignationDashboardViewModel(ITranscriptToolkit         transcriptToolkit,
                                       IPresentationContext       presentationContext)
    : base(presentationContext.PresentationContent, presentationContext.PresentationHost, presentationContext)
  {
    TranscriptToolkit  = transcriptToolkit;
    _presentationContext = presentationContext;

    DisplayName          = "Designation Dashboard";
    // Automatic registration is turned off, and the view model registers itself explicitly in the
    // next step.
    AutoRegisterWhileShown = false;

    CanvasContext.RegisterViewModel(this);

    // Under Obsidian, listen for scene changes and hold changes from the
    // presentation context.
    if (!Globals.HasFeature_Obsidian)
      return;

    // Scene and hold events come from the presentation context only on the Obsidian path; the
    // non-Obsidian path relies on the canvas overrides below.
    presentationContext.PresentationSceneChanged += PresentationContext_SceneChanged;
    presentationContext.PresentationSceneHoldChanged += PresentationContext_HoldChanged;
    // Initial read so the dashboard reflects the scene that is already current before any event
    // arrives.
    RefreshObsidianScene();
  }

  private void PresentationContext_SceneChanged(object? sender, EventArgs e)
  {
    // The ticker is synced first because a scene change can also start or end a hold.
    SyncHoldTicker();
    RefreshObsidianScene();
  }

  // Hold began or ended: start/stop the wall-clock ticker and force one
  // immediate progress refresh.
  private void PresentationContext_HoldChanged(object? sender, EventArgs e)
  {
    SyncHoldTicker();
    UpdateProgress().HandleFaulted(LogAspect.Presentation);
  }

  // Runs a wall-clock ticker while a scene hold is active so the progress
  // keeps refreshing during the hold.
  private void SyncHoldTicker()
  {
    // A true result means a hold is active; a null context counts as no hold.
    if (_presentationContext?.TryGetPresentationSceneHold(out _, out _) ?? false)
    {
      if (_holdTimer is null)
      {
        // AutoReset makes the timer fire repeatedly. System.Timers.Timer raises Elapsed on a
        // thread-pool thread unless a synchronizing object is set.
        _holdTimer          = new Timer(HoldTickInterval) { AutoReset = true };
        _holdTimer.Elapsed += HoldTimer_Elapsed;
      }
      _holdTimer.Start();
    }
    else
    {
      _holdTimer?.Stop();
    }
  }

  private void HoldTimer_Elapsed(object? sender, ElapsedEventArgs e)
  {
    // Once the hold has ended, the ticker stops itself but still performs one last refresh on this
    // tick.
    if (_presentationContext?.TryGetPresentationSceneHold(out _, out _) != true)
      _holdTimer?.Stop();

    UpdateProgress().HandleFaulted(LogAspect.Presentation);
  }

  /// <inheritdoc />
  public Task ShowPreviousScene()
  {
    if (Globals.HasFeature_Obsidian)
    {
      // The argument false moves back a scene; ShowNextScene passes true to move forward.
      _presentationContext?.MovePresentationScene(false);
      return Task.CompletedTask;
    }
    if (ActiveCanvas is not ScriptCanvas scriptCanvas)
      return Task.CompletedTask;

    // Runs off the caller's thread and records the returned CanvasChange with the undo service,
    // labelled so the step can be undone.
    return Task.Run(async () =>
                    {
                      CanvasChange change = await scriptCanvas.ShowPreviousSceneOrRestartCurrent(false);
                      NavigationService.Presentation.UndoService.AddAction(change, Content, new UserAction("Show Previous Designation"));
                    });
  }

  /// <inheritdoc />
  public Task ShowNextScene()
  {
    if (Globals.HasFeature_Obsidian)
    {
      _presentationContext?.MovePresentationScene(true);
      return Task.CompletedTask;
    }
    if (ActiveCanvas is not ScriptCanvas scriptCanvas)
      return Task.CompletedTask;

    return Task.Run(async () =>
                    {
                      CanvasChange change = await scriptCanvas.ShowNextScene(false);
                      NavigationService.Presentation.UndoService.AddAction(change, Content, new UserAction("Show Next Designation"));
                    });
  }

  /// <inheritdoc />
  protected override void OnTimelinePositionChanged(SystemTimeSpan position)
  {
    // Each playhead move recomputes progress; faults are logged under the Presentation aspect
    // instead of propagating.
    base.OnTimelinePositionChanged(position);
    UpdateProgress().HandleFaulted(LogAspect.Presentation);
  }

  /// <inheritdoc />
  protected override void OnCompositionStateChanged()
  {
    // Base handling runs before the re-read of the active scene.
    base.OnCompositionStateChanged();
    // Re-read the active scene so the dashboard refreshes immediately.
    RefreshObsidianScene();
  }

  /// <inheritdoc />
  protected override void OnContentChanged(IReadOnlyArray<CanvasDrawing>? added, IReadOnlyArray<CanvasDrawing>? removed)
  {
    // Content changes can swap the scene or timelines, so progress is recomputed.
    base.OnContentChanged(added, removed);
    UpdateProgress().HandleFaulted(LogAspect.Presentation);
  }

  private void RefreshObsidianScene()
  {
    if (_presentationContext is null)
      return;

    // The index is used only when the scene list exists and the index is within its bounds;
    // otherwise the scene is null.
    int idx = _presentationContext.PresentationSceneIndex;
    IReadOnlyList<ISceneRecord>? scenes = _presentationContext.PresentationScenes;
    ISceneRecord? scene = (scenes is not null && idx >= 0 && idx < scenes.Count) ? scenes[idx] : null;

    // Normalises "no scene" to -1 so the comparison below treats every empty state alike.
    if (scene is null)
      idx = -1;

    // Skip the refresh when the current scene hasn't changed.
    if (idx == _obsidianSceneIndex && ReferenceEquals(scene, _obsidianScene))
      return;

    // The fields are updated before OnObsidianSceneChanged runs, because CurrentDesignation and
    // the other computed properties read _obsidianScene.
    _obsidianSceneIndex = idx;
    _obsidianScene = scene;
    OnObsidianSceneChanged();
  }

  private void OnObsidianSceneChanged()
  {
    // Picks the highlighter whose Id equals the designation limit's HighlighterId. When there is
    // no designation or limit, -1 is used, which matches only a highlighter whose Id is -1.
    CurrentHighlighter = TranscriptToolkit?.Highlighters.FirstOrDefault(
        h => h.Id == (CurrentDesignation?.Limit?.HighlighterId ?? -1));
    // Clearing the cached line and throttle position lets the following UpdateProgress run a fresh
    // transcript lookup.
    CurrentLine = null;
    _currentLineRefreshLastPosition = SystemTimeSpan.Zero;
    OnPropertyChanged(nameof(HasSceneRecord));
    OnPropertyChanged(nameof(SceneDisplayName));
    OnPropertyChanged(nameof(CurrentDesignation));
    UpdateProgress().HandleFaulted(LogAspect.Presentation);
  }

  private async Task UpdateProgressObsidian()
  {
    // The presentation context computes scene + script progress from the
    // latest composition snapshot.
    ClockSnapshot? clocks = ((ICompositionHost?)ContentHost)?.State.Clocks;
    // The primary media clock is preferred; the cue clock is used only when there is no primary
    // media clock.
    PlaybackClockInfo? phase = clocks?.PrimaryMedia ?? clocks?.Cue;

    // A missing scene, a missing clock, no context, or a failed progress query clears every figure
    // instead of leaving stale values.
    if (_obsidianScene is null
        || phase is null
        || _presentationContext is not { } ctx
        || !ctx.TryGetPresentationProgress(clocks, out ScriptProgress p))
    {
      ClearProgress();
      return;
    }

    SceneDuration          = p.SceneDuration;
    SceneTimeElapsed       = p.SceneElapsed;
    SceneTimeRemaining     = p.SceneRemaining;
    ScenePercentComplete   = p.SceneFraction;

    ScriptDuration      = p.ScriptDuration;
    ScriptTimeElapsed   = p.ScriptElapsed;
    ScriptTimeRemaining = p.ScriptRemaining;
    ScriptPercentComplete = p.ScriptFraction;

    // A transcript line is looked up only when a primary media clock exists; a cue-only phase
    // shows no line.
    CurrentLine = clocks?.PrimaryMedia is null
      ? null
      : await GetCurrentLineObsidian(phase.Position);
  }

  private async Task<TranscriptLine?> GetCurrentLineObsidian(SystemTimeSpan position)
  {
    // The line already shown is returned unchanged when the throttle applies or the position is
    // still within its range.
    TranscriptLine? current = CurrentLine;
    DepositionSegment? segment = CurrentDesignation?.Parent;
    Deposition? deposition = segment?.Parent;
    if (segment is null || deposition is null)
      return null;

    // The case context is held only for this lookup and released in the finally block.
    if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
      return null;

    try
    {
      if (Math.Abs(position.TotalSeconds - _currentLineRefreshLastPosition.TotalSeconds) < _currentLineRefreshInterval.TotalSeconds)
        return current;

      IReadOnlyArray<DepositionSegment> segments = await deposition.GetChildren(caseContext.Repository);
      // Finds the segment whose barcode id matches the cached line's VideoId; when no line is
      // cached, the match depends on segments with no barcode id.
      DepositionSegment currentSegment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == current?.VideoId)!;
      // The position is recorded before the range check, so every call within the next 0.25 s
      // reuses the result.
      _currentLineRefreshLastPosition = position;

      // While the position stays inside the cached line, the full search over the transcript lines
      // is skipped.
      if (current is not null && current.IsInRange(position, currentSegment))
        return current;

      if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine>? transcriptLines))
        return null;

      // A negative index means no line covers the position, and null is shown.
      int lineIndex = transcriptLines.FindLineIndex(position, segments);
      return lineIndex < 0
        ? null
        : transcriptLines[lineIndex];
    }
    finally
    {
      caseContext?.Dispose();
    }
  }

  /// <summary>
  /// Resets every figure to null or zero so the view shows no stale progress.
  /// </summary>
  private void ClearProgress()
  {
    CurrentScene           = null;
    CurrentLine            = null;
    SceneTimeElapsed       = null;
    SceneTimeRemaining     = null;
    SceneDuration          = null;
    ScenePercentComplete   = 0;
    ScriptTimeElapsed      = null;
    ScriptTimeRemaining    = null;
    ScriptPercentComplete  = 0;
    ScriptDuration         = null;
  }

  private async Task UpdateProgress()
  {
    if (Globals.HasFeature_Obsidian)
    {
      await UpdateProgressObsidian();
      return;
    }
    ICaseContext? caseContext = null;
    // This path holds the case through OblaRoContext, while GetCurrentLine holds it separately
    // through ViewModelContext.
    bool caseAvailable = OblaRoContext.Case.TryHold(out ICaseContext? c);
    if (caseAvailable)
      caseContext = c;

    try
    {
      ScriptCanvas? canvas = ActiveCanvas as ScriptCanvas;
      IMediaAnimation? scene = canvas?.CurrentScene;
      ITimeline? sceneTimeline = canvas?.SceneTimeline;
      ITimeline? scriptTimeline = canvas?.ScriptTimeline;

      // A missing case, scene or either timeline clears all figures, the same as ClearProgress.
      if (!caseAvailable || scene is null || sceneTimeline is null || scriptTimeline is null)
      {
        CurrentScene     = null;
        CurrentLine      = null;

        SceneTimeElapsed = null;
        SceneTimeRemaining = null;
        SceneDuration    = null;
        ScenePercentComplete = 0;

        ScriptTimeElapsed = null;
        ScriptTimeRemaining = null;
        ScriptPercentComplete = 0;
        ScriptDuration   = null;

        return;
      }

      CurrentScene     = scene;
      // Same highlighter lookup as on the Obsidian path, keyed by the designation limit's
      // HighlighterId with -1 as the fallback.
      CurrentHighlighter = TranscriptToolkit.Highlighters.FirstOrDefault(h => h.Id == (CurrentDesignation?.Limit?.HighlighterId ?? -1));
      // CurrentScene is set first so that CurrentDesignation, which GetCurrentLine relies on
      // indirectly through content, reflects the new scene.
      CurrentLine      = await GetCurrentLine();

      // Current Designation Stats
      SystemTimeSpan sceneTimeElapsed = sceneTimeline?.Position ?? SystemTimeSpan.Zero;
      SystemTimeSpan sceneDuration    = sceneTimeline?.CueRange.Duration ?? SystemTimeSpan.Zero;

      SceneDuration    = sceneDuration;
      SceneTimeElapsed = sceneTimeElapsed;
      SceneTimeRemaining = sceneDuration - sceneTimeElapsed;
      // Fraction from 0 to 1: elapsed 30 s of a 120 s cue range gives 90 s remaining and 0.25.
      ScenePercentComplete = (float)(sceneTimeElapsed.TotalSeconds / sceneDuration.TotalSeconds);

      // Full Script Stats
      SystemTimeSpan scriptTimeElapsed = scriptTimeline?.Position ?? SystemTimeSpan.Zero;
      SystemTimeSpan scriptDuration    = scriptTimeline?.TotalRange.Duration ?? SystemTimeSpan.Zero;

      ScriptDuration      = scriptDuration;
      ScriptTimeElapsed   = scriptTimeElapsed;
      ScriptTimeRemaining = scriptDuration - scriptTimeElapsed;
      // The script uses the timeline's total range: 600 s elapsed of 2400 s gives 1800 s remaining
      // and 0.25.
      ScriptPercentComplete = (float)(scriptTimeElapsed.TotalSeconds / scriptDuration.TotalSeconds);
    }
    finally
    {
      caseContext?.Dispose();
    }
  }

  private async Task<TranscriptLine?> GetCurrentLine()
  {
    TranscriptLine? current = CurrentLine;
    // Takes the first deposition segment among the source records of the content's media drawings.
    DepositionSegment? segment = Content.DescendantMediaDrawings
                                        .Select(m => m.RecordSet.MediaSourceRecord)
                                        .OfType<DepositionSegment>()
                                        .FirstOrDefault();

    Deposition? deposition = segment?.Parent;
    if (segment is null || deposition is null)
      return null;

    if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
      return null;

    try
    { 
      // The timeline position is relative to the segment, so the segment's start time is added.
      // For example, 5 s into a segment starting at 600 s gives 605 s.
      SystemTimeSpan position = TimelineModel.Position + segment.Limit!.StartTime;
      if (Math.Abs(position.TotalSeconds - _currentLineRefreshLastPosition.TotalSeconds) < _currentLineRefreshInterval.TotalSeconds)
        return current;

      IReadOnlyArray<DepositionSegment> segments = await deposition.GetChildren(caseContext.Repository);
      DepositionSegment currentSegment = segments.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == current?.VideoId)!;
      _currentLineRefreshLastPosition = position;

      // The matched segment is passed so IsInRange can judge the position against that segment.
      if (current is not null && current.IsInRange(position, currentSegment!))
        return current;

      if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine>? transcriptLines))
        return null;

      // FindLineIndex searches across all the deposition's segments; a negative result means no
      // line covers the position.
      int lineIndex = transcriptLines.FindLineIndex(position, segments);
      return lineIndex < 0
        ? null
        : transcriptLines[lineIndex];
    }
    finally
    {
      caseContext?.Dispose();
    }
  }
}
