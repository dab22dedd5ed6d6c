/*
 * Abstract base view model for a presentation output, built on CanvasViewModel, that turns the
 * shared presentation settings into bindable properties: scrub preview size, toolbar and status
 * bar position, callout style slots and the active tool. A scrub preview view model is built in
 * the constructor and, when the Obsidian feature flag is on, follows whichever presentation host
 * is bound. Settings subscriptions are added in OnViewAttached and removed in OnViewDisappeared's
 * sibling OnViewDetached, so they exist only while a view is attached. Composition state changes
 * are coalesced, so a PresentationRecordChangedMessage goes out only when the composition, the
 * active pane or the linked pane actually changes. Subclasses hook in through ScrubPreviewSetting,
 * OnDisplayChanged, OnPresentationSettingsChanged and SetPresentationMode.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Spatial;
using System.ComponentModel;
using OblaRo.Extensions;
using OblaRo.Drawing.Animation;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Describes a the view model for an output.
/// </summary>
public abstract class PresentationViewModelBase : CanvasViewModel, IPresentationViewModel
{
    /// <summary>
    /// Backing field for ShownOn; whichever display it holds is the only one whose Changed event is
    /// subscribed.
    /// </summary>
    private IDisplay _display;
    /// <summary>
    /// These three fields cache the first three entries of the callout StyleOptions collection and
    /// are rewritten together by RefreshCalloutStyleOptions.
    /// </summary>
    private Option<CalloutAnnotationSettings> _calloutStyleOption1;
    private Option<CalloutAnnotationSettings> _calloutStyleOption2;
    private Option<CalloutAnnotationSettings> _calloutStyleOption3;

    /// <summary>
    /// The scrub preview is built here, before any view attaches, so ScrubPreview is never null for
    /// callers.
    /// </summary>
    protected PresentationViewModelBase(ICanvasList content, IPresentationHost hostFactory,
                                        IPresentationContext presentationContext)
        : base(content, hostFactory, presentationContext)
    {
        // The controller receives presentationContext.CreateHost as a method group, a factory it
        // can call to make its own hosts, rather than an already created host.
        _scrubPreview = new ScrubPreviewViewModel(new ScrubPreviewController(presentationContext.CreateHost),
                                                  ViewModelContext.Dispatcher,
                                                  ScrubPreviewSetting);
        if (Globals.HasFeature_Obsidian)
            _scrubPreview.Track(ContentHost);
    }

    public IScrubPreviewViewModel ScrubPreview => _scrubPreview;

    /// <summary>
    /// Override this together with ScrubPreviewSettingName, so the change handler watches the same
    /// setting that it reads.
    /// </summary>
    protected virtual ScrubPreviewSize ScrubPreviewSetting => Settings.PresentationScrubPreview;

    protected virtual string ScrubPreviewSettingName => nameof(Settings.PresentationScrubPreview);

    private void Settings_ScrubPreviewChanged(object? sender,
                                               PropertyChangedEventArgs e)
    {
        // A null PropertyName means that all properties changed, so the size is re-read in that
        // case as well.
        if (e.PropertyName == null || e.PropertyName == ScrubPreviewSettingName)
            _scrubPreview.Size = ScrubPreviewSetting;
    }

    /// <summary>
    /// The base binds first, then the preview starts tracking the new host, but only when the
    /// Obsidian flag is on.
    /// </summary>
    protected override void BindHost(IPresentationHost host)
    {
        base.BindHost(host);
        if (Globals.HasFeature_Obsidian == true)
            _scrubPreview?.Track(host);
    }

    protected override void UnbindHost(IPresentationHost host)
    {
        base.UnbindHost(host);
        // Untracking is not gated by the feature flag, so any host the preview follows is released
        // whenever a host is unbound.
        _scrubPreview?.Untrack();
    }

    #region Contextual menu hints

    // Tracks the last composition/active-pane snapshot we invalidated for, so we can detect real changes.
    private Composition? _invalidatedComposition;
    /// <summary>
    /// The snapshot starts with a null composition, and the early return below rejects null, so the
    /// first non-null composition after construction always sends a message.
    /// </summary>
    private int _invalidatedActivePane = -1;
    private Id<Visual>? _invalidatedLinkedPane;

    /// <summary>
    /// Runs on every composition state change: returns early without a composition, updates the
    /// pane layout edit flag, then compares the snapshot and sends a message only when it differs.
    /// </summary>
    protected override void OnCompositionStateChanged()
    {
        base.OnCompositionStateChanged();
        var state = ContentHost?.State;
        var composition = state?.Composition;
        // The return comes before the edit flag and the snapshot are touched, so a null
        // composition leaves both as they were for the next call.
        if (composition == null)
            return;

        // The pane-layout edit origin flag: clear it when the edit ends.
        var paneLayoutEdit = state.Interaction.PaneLayoutEdit != null;
        // Only the falling edge counts: an edit active on the previous call and gone now clears
        // IsPaneLayoutEditOrigin, while an edit that has just started leaves it unchanged.
        if (_wasPaneLayoutEditActive && !paneLayoutEdit)
            IsPaneLayoutEditOrigin = false;
        _wasPaneLayoutEditActive = paneLayoutEdit;

        // Coalesce: notify only on a real change of the edited composition or the presentation state
        // within it (active pane / linked pane).
        var activePane = PresentationSceneReader.GetActivePaneIndex(state);
        var linkedPane = state.Interaction.ActiveLinkedPane?.Id;
        // The composition is compared by reference, not by value. Same composition with pane 2
        // then 2 sends nothing, pane 2 then 3 sends, and a new composition object with equal
        // content also sends.
        if (ReferenceEquals(composition, _invalidatedComposition)
            && activePane == _invalidatedActivePane
            && linkedPane == _invalidatedLinkedPane)
        {
            return;
        }

        // The snapshot is stored before sending, so a state change raised while the message goes
        // out compares against the new values.
        _invalidatedComposition = composition;
        _invalidatedActivePane = activePane;
        _invalidatedLinkedPane = linkedPane;
        // The send is not awaited; its task is discarded, and HandleFaulted is given
        // LogAspect.Runtime for any fault.
        _ = ViewModelContext.AppMessenger.SendAsync(new PresentationRecordChangedMessage()).HandleFaulted(LogAspect.Runtime);
    }

    private bool _wasPaneLayoutEditActive;

    /// <summary>
    /// This class only ever sets it to false, when a pane layout edit ends; it does not set it to
    /// true itself.
    /// </summary>
    public bool IsPaneLayoutEditOrigin { get; set; }

    #endregion Contextual menu hints

    #region ToolbarScaleSettings

    /// <summary>
    /// Virtual, so subclasses that supply other ToolbarSettings can reset those instead.
    /// </summary>
    public virtual void ResetToolbarToDefault()
    {
        ToolbarSettings.SetDefaults();
    }

    #endregion ToolbarScaleSettings

    #region Reunion
    
    /// <summary>
    /// Copies the chosen style into the shared callout settings; an option with no value copies
    /// nothing.
    /// </summary>
    public void SetCalloutStyle(Option<CalloutAnnotationSettings> style)
    {
        (style.Value)?.CopyTo(Settings.ToolSettings.CalloutSettings, true);
    }
    
    public void SetPresentationTool(PresentationTool tool)
    {
        // Settings comes from the app-wide presentation settings, so the tool set here is the same
        // one ActiveTool reads.
        Settings.ToolSettings.Tool = tool;
    }

    /// <summary>
    /// Does nothing here; a subclass must override it for a mode change to have an effect.
    /// </summary>
    public virtual void SetPresentationMode(PresentationMode mode)
    {
        
    }

    public void SetToolbarScale(float scale)
    {
        ToolbarSettings.UIScale = scale;
    }

    public void SetToolbarPosition(Side position)
    {
        ToolbarSettings.Position = position;
    }

    public async Task SplitVertical()
    {
        // While pane content is locked, the split command is not run and the task completes at
        // once.
        if (IsPaneContentLocked) return;
        
        await Commands.Presentation.LayoutSplitVertical.Execute(this);
    }

    /// <summary>
    /// The view range is a new range with the same bounds as the cue range, and the method always
    /// returns true.
    /// </summary>
    protected override bool TryGetTimelineRanges(out TimeRange active,
                                                 out TimeRange view)
    {
        var timeline = Content.Timeline;
        active      = timeline.CueRange;
        view        = new(active.Begin, active.End);
        return true;
    }

    /// <summary>
    /// Under Obsidian, the initial view range is the seed's Content range, unchanged.
    /// </summary>
    protected override TimeRange GetInitialViewRange_Obsidian(TimelineViewSeed seed) => seed.Content;

    #endregion


    #region IViewModel implemnentation

    /// <summary>
    /// Enables the contextual menu when one exists, raises Aspect, and syncs the preview size
    /// before subscribing, so the view starts from the current value even if no change event ever
    /// fires.
    /// </summary>
    protected override void OnViewAttached()
    {
        base.OnViewAttached();
        if (ContextualMenuModel is { } menuModel)
            menuModel.IsEnabled = true;
        OnPropertyChanged(nameof(Aspect));
        // These subscriptions last only while a view is attached. OnViewDetached removes the same
        // handlers, so repeated attach and detach cycles add no duplicates.
        _scrubPreview.Size = ScrubPreviewSetting;
        Settings.PropertyChanged += Settings_ScrubPreviewChanged;
        Settings.PropertyChanged += HandlePresentationSettingsChanged;
        Settings.ToolSettings.CalloutSettings.StyleOptions.ItemsChanged += HandleCalloutStyleOptionsChanged;
    }

    protected override void OnViewDetached()
    {
        // Handlers are removed before the base detaches, mirroring the order in which
        // OnViewAttached added them.
        Settings.PropertyChanged -= Settings_ScrubPreviewChanged;
        Settings.PropertyChanged -= HandlePresentationSettingsChanged;
        Settings.ToolSettings.CalloutSettings.StyleOptions.ItemsChanged -= HandleCalloutStyleOptionsChanged;
        base.OnViewDetached();
    }

    protected override void OnViewAppeared()
    {
        // Callout slots are filled before the base handles the appearance, so bindings that read
        // them see current values.
        RefreshCalloutStyleOptions();
        base.OnViewAppeared();
    }

    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
    }

    protected override void OnContentChanged(IReadOnlyArray<CanvasDrawing> added,
                                             IReadOnlyArray<CanvasDrawing> removed)
    {
        base.OnContentChanged(added, removed);
        // Content changes raise Aspect again, so bound views re-read it after drawings are added
        // or removed.
        OnPropertyChanged(nameof(Aspect));
    }

    protected virtual void OnDisplayChanged() { }
    protected virtual void OnPresentationSettingsChanged(PropertyChangedEventArgs e)
    {
        // Only a change named exactly Aspect is forwarded; a null PropertyName does not raise
        // Aspect here.
        if (e.PropertyName == nameof(Aspect))
            OnPropertyChanged(nameof(Aspect));
        
    }

    private void RefreshCalloutStyleOptions()
    {
        // Missing positions become null. With two options, slots 1 and 2 take options[0] and
        // options[1], and slot 3 is set to null.
        var options = Settings.ToolSettings.CalloutSettings.StyleOptions.ReadOnly;
        
        CalloutStyleOption1 = options.Count >= 1 ? options[0] : null;
        CalloutStyleOption2 = options.Count >= 2 ? options[1] : null;
        CalloutStyleOption3 = options.Count >= 3 ? options[2] : null;
    }

    private void HandleCalloutStyleOptionsChanged(object? sender,
                                                  CollectionChangeEventArgs<Option<CalloutAnnotationSettings>> e)
    {
        // Every kind of collection change re-reads all three slots instead of applying the change
        // itself.
        RefreshCalloutStyleOptions();
    }

    #endregion IViewModel implementation

    #region Event handlers

    private void HandleDisplayChanged(object? sender,
                                      EventArgs e)
    {
        OnDisplayChanged();
    }
    private void HandlePresentationSettingsChanged(object? sender,
                                                   PropertyChangedEventArgs e)
    {
        OnPresentationSettingsChanged(e);
    }

    #endregion Event handlers

    #region IPresentationViewModel

    /// <inheritdoc/>
    public PresentationSettings Settings
        => OblaRoContext.AppSettings.Presentation;

    /// <summary>
    /// Virtual, so ToolbarScaleSettings and ResetToolbarToDefault follow whatever toolbar settings
    /// a subclass returns.
    /// </summary>
    public virtual IPresentationToolbarSettings ToolbarSettings
        => Settings.PresentationToolbarSettings;

    public override IToolbarSettings ToolbarScaleSettings
        => ToolbarSettings;

    /// <summary>
    /// A direct cast: a base menu model of another type throws InvalidCastException, while null
    /// passes through as null.
    /// </summary>
    public new IPresentationContextualMenuViewModel ContextualMenuModel
        => (IPresentationContextualMenuViewModel)base.ContextualMenuModel!;
    
    public ICanvasViewModel PresentationModel => this;

    public IPresentationContext PresentationContext => (IPresentationContext)CanvasContext;

    public new IPresentationContext ViewModelContext => (IPresentationContext)base.ViewModelContext;

    public CanvasToolSettings ToolSettings => OblaRoContext.AppSettings.Presentation.ToolSettings;

    /// <summary>
    /// When ToolSettings is null the tool falls back to Select.
    /// </summary>
    public PresentationTool ActiveTool => ToolSettings?.Tool ?? PresentationTool.Select;

    public bool CanAddAnnotation => ActiveTool.IsAnnotationTool();

    /// <summary>
    /// The setter moves the Changed subscription from the previous display to the new one, then
    /// calls OnDisplayChanged right away for the new display.
    /// </summary>
    public IDisplay ShownOn
    {
        get => _display;
        set
        {
            IDisplay? previous = default;
            // When SetProperty reports no change, the setter returns, so subscriptions are neither
            // doubled nor dropped.
            if (!Notifier.SetProperty(ref _display, value, ref previous, true))
                return;

            if (previous != null)
                previous.Changed -= HandleDisplayChanged;
            if (value != null)
                value.Changed += HandleDisplayChanged;

            OnDisplayChanged();
            OnPropertyChanged();
        }
    }

    public Aspect Aspect => Settings.Aspect;

    #region Toolbar position

    /// <summary>
    /// The two toolbar flags act like radio buttons: setting false is ignored, and setting true
    /// when already at the top does nothing.
    /// </summary>
    public bool IsToolbarPositionTop
    {
        get => ToolbarSettings.Position == Side.Top;
        set
        {
            if (value && !IsToolbarPositionTop)
            {
                ToolbarSettings.Position = Side.Top;
                OnPropertyChanged();
                // Both flags are raised because moving the toolbar to the top also turns the
                // bottom flag false.
                OnPropertyChanged(nameof(IsToolbarPositionBottom));
            }
        }
    }

    public bool IsToolbarPositionBottom
    {
        get => ToolbarSettings.Position == Side.Bottom;
        set
        {
            if (value && !IsToolbarPositionBottom)
            {
                ToolbarSettings.Position = Side.Bottom;
                OnPropertyChanged(nameof(IsToolbarPositionTop));
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The six status bar flags work the same way, and each setter raises all six names, because
    /// the one shared position decides every flag.
    /// </summary>
    public bool IsStatusBarPositionTopLeft
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.TopLeft;
        set
        {
            if (value && !IsStatusBarPositionTopLeft)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.TopLeft;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
            }
        }
    }

    public bool IsStatusBarPositionTopCenter
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.TopCenter;
        set
        {
            if (value && !IsStatusBarPositionTopCenter)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.TopCenter;
                OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
            }
        }
    }

    public bool IsStatusBarPositionTopRight
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.TopRight;
        set
        {
            if (value && !IsStatusBarPositionTopRight)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.TopRight;
                OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
            }
        }
    }

    public bool IsStatusBarPositionBottomLeft
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomLeft;
        set
        {
            if (value && !IsStatusBarPositionBottomLeft)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.BottomLeft;
                OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
            }
        }
    }

    public bool IsStatusBarPositionBottomCenter
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomCenter;
        set
        {
            if (value && !IsStatusBarPositionBottomCenter)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.BottomCenter;
                OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStatusBarPositionBottomRight));
            }
        }
    }

    public bool IsStatusBarPositionBottomRight
    {
        get => Settings.StatusBarSettings.Position == StatusBarPosition.BottomRight;
        set
        {
            if (value && !IsStatusBarPositionBottomRight)
            {
                Settings.StatusBarSettings.Position = StatusBarPosition.BottomRight;
                OnPropertyChanged(nameof(IsStatusBarPositionTopLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionTopCenter));
                OnPropertyChanged(nameof(IsStatusBarPositionTopRight));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomLeft));
                OnPropertyChanged(nameof(IsStatusBarPositionBottomCenter));
                OnPropertyChanged();
            }
        }
    }

    #region Callout Style Options

    /// <summary>
    /// Each callout slot raises its Has flag along with itself, but only when SetProperty reports a
    /// change.
    /// </summary>
    public Option<CalloutAnnotationSettings> CalloutStyleOption1
    {
        get => _calloutStyleOption1;
        set
        {
            Option<CalloutAnnotationSettings> previous = default;
            if (!Notifier.SetProperty(ref _calloutStyleOption1, value, ref previous, true))
                return;
            
            OnPropertyChanged(nameof(HasCalloutStyleOption1));
            OnPropertyChanged();
        }
    }

    public Option<CalloutAnnotationSettings> CalloutStyleOption2
    {
        get => _calloutStyleOption2;
        set
        {
            Option<CalloutAnnotationSettings> previous = default;
            if (!Notifier.SetProperty(ref _calloutStyleOption2, value, ref previous, true))
                return;
            
            OnPropertyChanged(nameof(HasCalloutStyleOption2));
            OnPropertyChanged();
        }
    }

    public Option<CalloutAnnotationSettings> CalloutStyleOption3
    {
        get => _calloutStyleOption3;
        set
        {
            Option<CalloutAnnotationSettings> previous = default;
            if (!Notifier.SetProperty(ref _calloutStyleOption3, value, ref previous, true))
                return;
            
            OnPropertyChanged(nameof(HasCalloutStyleOption3));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each Has flag compares its slot with null, so a slot that RefreshCalloutStyleOptions left
    /// empty reads false.
    /// </summary>
    public bool HasCalloutStyleOption1 => CalloutStyleOption1 != null;
    public bool HasCalloutStyleOption2 => CalloutStyleOption2 != null;
    public bool HasCalloutStyleOption3 => CalloutStyleOption3 != null;

    #endregion

    #endregion Toolbar position

    /// <summary>
    /// Presentation outputs always accept input focus.
    /// </summary>
    public override bool IsInputFocusable => true;
    
    // Default Stop Presentation Now command parameter (outputs are not blanked first).
    public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } 
        = new StopPresentingCommandParameter { DoNotBlankFirst = true };

    /// <summary>
    /// The screen/pixel scrub preview for this program.
    /// </summary>
    private readonly ScrubPreviewViewModel _scrubPreview;

    #endregion
}
