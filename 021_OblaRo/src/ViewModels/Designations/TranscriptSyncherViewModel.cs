/*
 * Backs a window where a deposition transcript is synced to its media segments and edited:
 * choosing a deposition loads its lines and segments, the user assigns, steps, shifts or clears
 * line timecodes against media playback, and TranscriptToolkit saves the result. Segments and
 * SelectedTranscriptLines are the shared state most methods work from. Structural changes to
 * Segments go through OnSegmentsChanged, which renumbers segments, remaps the lines' segment ids
 * and runs ValidateSync so SyncProblems stays current. Edits set HasUnsavedChanges and stamp
 * _lastModified, which the one-second AutoSaveTimer, SetDeposition and CanClose read to decide
 * when to save or ask. Playback calls go through ObsidianPlayback or Content.Timeline depending on
 * Globals.HasFeature_Obsidian, and background work raises LoadCount or IsSaving, which drive
 * IsBusy and CanSave.
 */
using Humanizer;
using Humanizer.Localisation;

using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Playback;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration<ITranscriptSyncherViewModel>(CreationPolicy.PerDependency)]
public class TranscriptSyncherViewModel
    : CanvasViewModel, ITranscriptSyncherViewModel
{
    /// <summary>
    /// Builds the view model for one segment of a deposition; used when loading a deposition's
    /// children and when AddSegment creates new segments.
    /// </summary>
    private readonly Func<DepositionSegment, ICaseContext, ITranscriptSegmentViewModel>
                              _segmentFactory;
    /// <summary>
    /// Creates the text editor dialog that EditText fills with cloned lines.
    /// </summary>
    private readonly Func<ICaseContext, IEditTranscriptTextViewModel>
                              _editTextFactory;
    /// <summary>
    /// Creates the prompt EditTimecode shows, bounded by the window from TryGetSynchableRange.
    /// </summary>
    private readonly Func<ITimecodePromptDialogViewModel>
                              _timecodePromptFactory;
    /// <summary>
    /// Creates the offset prompt ShiftTimecodes shows, bounded by the range TranscriptTimecodeShift
    /// computes.
    /// </summary>
    private readonly Func<ITimecodeOffsetPromptDialogViewModel>
                              _offsetPromptFactory;

    private bool                      _isAlwaysOnTop;
    private IDisplay?                 _display;
    private ITranscriptSegmentViewModel?
                                      _selectedSegment;
    private Deposition?               _selectedDeposition;
    /// <summary>
    /// Time of the last edit; AutoSaveTimer_Elapsed waits until this is older than the autosave
    /// interval before saving.
    /// </summary>
    private DateTime?                 _lastModified;
    /// <summary>
    /// Time the last save attempt finished, stamped in a finally block whether or not the save
    /// succeeded, and also checked by the autosave wait.
    /// </summary>
    private DateTime?                 _lastSaved;
    private bool                      _isSaving;
    /// <summary>
    /// Playback speed as a percentage: 100 is normal speed, and every use divides by 100 to get the
    /// rate factor, so 150 plays at 1.5x.
    /// </summary>
    private int                       _playbackRate = 100;
    /// <summary>
    /// Count of background loads and validations in progress; each one increments it and decrements
    /// it in a finally block, so IsLoading stays true until the last one ends.
    /// </summary>
    private int                       _loadCount;
    /// <summary>
    /// Every deposition offered, sorted by Id; _depositions below holds the subset shown after
    /// DepositionFilter is applied.
    /// </summary>
    private IReadOnlyArray<RecordOption<Deposition>>
                                      _allDepositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
    private IReadOnlyArray<RecordOption<Deposition>>
                                      _depositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
    private string?                   _depositionFilter;
    private bool                      _showInstructions;
    private bool                      _suppressInstructions;
    /// <summary>
    /// Folder of the last file picked in AddSegment; the next browse starts there instead of the
    /// case media folder.
    /// </summary>
    private string?                   _previousBrowseFolder;
    private string                    _saveCaption = string.Empty;
    private bool                      _hasUnsavedChanges;
    private bool                      _isSyncProblemsOpen;
    /// <summary>
    /// Last visible line of the transcript view; SetTranscriptMiddleLine uses it with
    /// TranscriptTopLine to measure how many rows are on screen.
    /// </summary>
    private ITranscriptLineViewModel? _transcriptBottomLine;
    private bool                      _canZoomIn;
    private bool                      _canZoomOut;
    private bool                      _canEditSegments;
    private bool                      _autoSave;

    /// <summary>
    /// Wires the window together: AutoSyncModel is created with this instance and hidden until
    /// ShowProSync, the autosave timer ticks every second but is only started while the view is
    /// shown, and view synchronization is enabled on the three lists the view binds to.
    /// </summary>
    public TranscriptSyncherViewModel(
        ICaseContext                                               caseContext,
        Func<DepositionSegment, ICaseContext, ITranscriptSegmentViewModel>
                                                                   segmentFactory,
        Func<ICaseContext, IEditTranscriptTextViewModel>           editTextFactory,
        Func<ICaseContext, ITranscriptSyncherViewModel, IAutoSyncViewModel>
                                                                   autoSyncFactory,
        Func<ITimecodePromptDialogViewModel>                       timecodePromptFactory,
        Func<ITimecodeOffsetPromptDialogViewModel>                 offsetPromptFactory,
        ITranscriptToolkit                                         transcriptToolkit,
        ITranscriptSyncService                                     syncService,
        IMediaContext                                              mediaContext,
        ITranscriptViewModel                                       transcript,
        ICanvasViewModelContext                                    viewModelContext)
        : base(viewModelContext)
    {
        CaseContext = caseContext;
        SyncService = syncService;
        Transcript = transcript;
        // Any navigation inside the transcript view hides the instructions panel.
        Transcript.Navigated += (_, _) => ShowInstructions = false;

        _editTextFactory = editTextFactory;
        _segmentFactory = segmentFactory;
        _timecodePromptFactory = timecodePromptFactory;
        _offsetPromptFactory = offsetPromptFactory;

        AutoSyncModel = autoSyncFactory.Invoke(caseContext, this);
        AutoSyncModel.IsVisible = false;

        AutoSaveTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1));
        AutoSaveTimer.Elapsed += AutoSaveTimer_Elapsed;

        MediaContext = mediaContext;
        TranscriptToolkit = transcriptToolkit;

        ContentHost.CropToContent = true;

        DisplayName = "Sync & Edit Transcripts";
        // Instructions start shown; SetDeposition hides them when it reuses a sync job or loads a
        // transcript that already has synced lines.
        ShowInstructions = true;
        HasUnsavedChanges = false;
        SaveCaption = "Save";

        this.SetViewSynchronizationEnabled(Segments, true);
        this.SetViewSynchronizationEnabled(SelectedTranscriptLines, true);
        this.SetViewSynchronizationEnabled(SyncProblems, true);

        // These handlers keep HasSyncProblems, the first-in-selection flags and the deposition
        // list in step with their sources.
        SyncProblems.ItemsChanged += SyncProblems_ItemsChanged;
        SelectedTranscriptLines.ItemsChanged += SelectedTranscriptLines_ItemsChanged;
        TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
    }

    protected ICaseContext CaseContext { get; }

    /// <summary>
    /// Parameter for the Import command that ImportTranscripts runs, fixed to the transcripts
    /// format.
    /// </summary>
    public ImportCommandParameter ImportTranscriptsCommandParameter { get; } = new()
    {
        Format = ImportFormat.Transcripts,
    };

    public ObservableList<ITranscriptSegmentViewModel> Segments { get; } = [];
    public ObservableList<ITranscriptLineViewModel> SelectedTranscriptLines { get; } = [];
    public ObservableList<ITranscriptSyncProblemViewModel> SyncProblems { get; }= [];

    /// <summary>
    /// Started in OnViewAppeared and stopped in OnViewDisappeared; each one-second tick may trigger
    /// an autosave.
    /// </summary>
    private System.Timers.Timer AutoSaveTimer { get; }
    
    /// <summary>
    /// Setting a new list also replaces Depositions with the whole list, and HasDepositions is
    /// raised because it depends on the count.
    /// </summary>
    public IReadOnlyArray<RecordOption<Deposition>> AllDepositions
    {
        get => _allDepositions;
        set
        {
            if (!Notifier.SetProperty
                (ref _allDepositions, value, out _)) return;

            Depositions = value;

            OnPropertyChanged(nameof(HasDepositions));
            OnPropertyChanged(nameof(AllDepositions));
        }
    }

    public ITranscriptToolkit TranscriptToolkit { get; }

    public ITranscriptSyncService SyncService { get; }

    public IMediaContext MediaContext { get; }

    public IReadOnlyArray<RecordOption<Deposition>> Depositions
    {
        get => _depositions;
        set => Notifier.SetProperty(ref _depositions, value);
    }

    /// <summary>
    /// Every change raises IsLoading, CanSave and IsBusy, which are all computed from this count.
    /// </summary>
    public int LoadCount
    {
        get => _loadCount;
        set
        {
            if (!Notifier.SetProperty(ref _loadCount, value,
                out _)) return;

            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(LoadCount));
        }
    }

    /// <summary>
    /// CanSave and IsBusy are recomputed from this flag, so saving is unavailable while a save
    /// runs.
    /// </summary>
    public bool IsSaving
    {
        get => _isSaving;
        set
        {
            if (!Notifier.SetProperty(ref _isSaving, value,
                out _)) return;

            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsSaving));
        }
    }

    public bool IsBusy => IsLoading || IsSaving;

    /// <summary>
    /// Saving needs an idle window and pending changes, and a deposition whose transcript is
    /// already synced must still have at least one segment. For example, a synced deposition whose
    /// last segment was removed cannot be saved, while an unsynced one with no segments can.
    /// </summary>
    public bool CanSave => !IsBusy && HasUnsavedChanges
        && (!SelectedDeposition.IsTranscriptSynced()
        || HasAnySegments);

    public bool IsLoading => LoadCount > 0;

    /// <summary>
    /// False for an empty list; the null-conditional also yields false when the list is null.
    /// </summary>
    public bool HasDepositions => AllDepositions?.Count > 0;

    public string? DepositionFilter
    {
        get => _depositionFilter;
        set
        {
            if (!Notifier.SetProperty(ref _depositionFilter, value,
                out _)) return;

            // Recomputes Depositions from AllDepositions before HasDepositionFilter is raised.
            OnDepositionFilterChanged();

            OnPropertyChanged(nameof(HasDepositionFilter));
            OnPropertyChanged(nameof(DepositionFilter));
        }
    }

    public bool HasDepositionFilter
        => !string.IsNullOrEmpty(DepositionFilter);

    public bool ShowInstructions
    {
        get => _showInstructions;
        set
        {
            if (!Notifier.SetProperty(ref _showInstructions, value,
                out _)) return;

            OnPropertyChanged(nameof(ShowInstructions));
        }
    }

    public bool SuppressInstructions
    {
        get => _suppressInstructions;
        set
        {
            if (!Notifier.SetProperty(ref _suppressInstructions, value,
                out _)) return;

            OnPropertyChanged(nameof(SuppressInstructions));
        }
    }

    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
    }

    public IDisplay? ShownOn
    {
        get => _display;
        set => Notifier.SetProperty(ref _display, value);
    }

    /// <summary>
    /// A new rate applies at once to running playback: with the Obsidian feature only while
    /// playback runs, otherwise only while the timeline plays, through a continuous seek at the new
    /// factor. Each of the six preset flags is then raised, so the matching one, if any, reads
    /// true.
    /// </summary>
    public int PlaybackRate
    {
        get => _playbackRate;
        set
        {
            if (!Notifier.SetProperty(ref _playbackRate, value,
                out _)) return;
            
            if (Globals.HasFeature_Obsidian)
            {
                if (IsPlaybackRunning)
                    ObsidianPlayback.SetRate(this, value / 100f);
            }
            else if (Content.Timeline.IsPlaying)
            {
                // The seek task is not awaited; HandleFaulted takes its failure so the setter
                // returns immediately.
                _ = TimelineModel.Timeline.ContinuouslySeek(value / 100f)
                    .HandleFaulted();
            }

            OnPropertyChanged(nameof(IsPlaybackRate025));
            OnPropertyChanged(nameof(IsPlaybackRate050));
            OnPropertyChanged(nameof(IsPlaybackRate075));
            OnPropertyChanged(nameof(IsPlaybackRate100));
            OnPropertyChanged(nameof(IsPlaybackRate150));
            OnPropertyChanged(nameof(IsPlaybackRate200));

            OnPropertyChanged(nameof(PlaybackRate));
        }
    }

    /// <summary>
    /// Radio-style flags for the rate presets: setting one true sets PlaybackRate, while setting it
    /// false is ignored, because choosing another preset changes the rate and so clears it.
    /// </summary>
    public bool IsPlaybackRate025
    {
        get => PlaybackRate == 25;
        set { if (value) PlaybackRate = 25; }
    }

    public bool IsPlaybackRate050
    {
        get => PlaybackRate == 50;
        set { if (value) PlaybackRate = 50; }
    }

    public bool IsPlaybackRate075
    {
        get => PlaybackRate == 75;
        set { if (value) PlaybackRate = 75; }
    }

    public bool IsPlaybackRate100
    {
        get => PlaybackRate == 100;
        set { if (value) PlaybackRate = 100; }
    }

    public bool IsPlaybackRate150
    {
        get => PlaybackRate == 150;
        set { if (value) PlaybackRate = 150; }
    }

    public bool IsPlaybackRate200
    {
        get => PlaybackRate == 200;
        set { if (value) PlaybackRate = 200; }
    }

    /// <summary>
    /// Set by OnSelectedSegmentChanged once the selected segment's media is shown, and cleared when
    /// none can be found or the view disappears; SetTimecode does nothing while it is false.
    /// </summary>
    public bool HasLoadedMedia { get; set; }

    public bool HasSelectedTranscriptLine
        => SelectedTranscriptLines.Count > 0;

    public bool HasSelectedDeposition => SelectedDeposition != null;

    public bool HasSelectedSegment => SelectedSegment != null;

    public bool HasAnySegments => Segments.Count > 0;

    /// <summary>
    /// True only when a segment is selected and is not already first; IndexOf gives -1 for a
    /// segment missing from the list, which also yields false.
    /// </summary>
    public bool CanSelectedSegmentMoveUp => HasSelectedSegment
        && Segments.IndexOf(SelectedSegment) > 0;

    public bool CanSelectedSegmentMoveDown => HasSelectedSegment
        && Segments.IndexOf(SelectedSegment) < (Segments.Count - 1);

    /// <summary>
    /// On a change AutoSyncModel refreshes against the new deposition, and the label, the selection
    /// flag and CanSave are raised.
    /// </summary>
    public Deposition? SelectedDeposition
    {
        get => _selectedDeposition;
        set
        {
            if (!Notifier.SetProperty
                (ref _selectedDeposition, value,
                out _)) return;

            AutoSyncModel.Refresh();

            OnPropertyChanged(nameof(SelectedDepositionLabel));
            OnPropertyChanged(nameof(SelectedDeposition));
            OnPropertyChanged(nameof(HasSelectedDeposition));
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(SelectedDeposition));
        }
    }

    /// <summary>
    /// The setter starts SetSelectedSegment without awaiting it, so the media switch finishes after
    /// the setter returns; code that needs the media loaded awaits SetSelectedSegment directly.
    /// </summary>
    public ITranscriptSegmentViewModel? SelectedSegment
    {
        get => _selectedSegment;
        set => SetSelectedSegment(value).HandleFaulted();
    }

    public ITranscriptViewModel Transcript { get; }

    /// <summary>
    /// The line list belongs to Transcript; Transcript.SetLines replaces it, and the methods here
    /// read it through this property.
    /// </summary>
    public ObservableList<ITranscriptLineViewModel> TranscriptLines
        => Transcript.Lines;

    /// <summary>
    /// Stored on Transcript; LoadTranscriptLines, SetDeposition and SetTranscriptMiddleLine assign
    /// it to choose the first line shown.
    /// </summary>
    public ITranscriptLineViewModel? TranscriptTopLine
    {
        get => Transcript.TranscriptTopLine;
        set => Transcript.TranscriptTopLine = value;
    }

    public ITranscriptLineViewModel? TranscriptBottomLine
    {
        get => _transcriptBottomLine;
        set
        {
            if (!Notifier.SetProperty(
                ref _transcriptBottomLine, value,
                out _)) return;

            OnPropertyChanged(nameof(TranscriptBottomLine));
        }
    }

    public string SaveCaption
    {
        get => _saveCaption;
        set => Notifier.SetProperty(ref _saveCaption, value);
    }

    public bool CanZoomIn
    {
        get => _canZoomIn;
        set => Notifier.SetProperty(ref _canZoomIn, value);
    }

    public bool CanZoomOut
    {
        get => _canZoomOut;
        set => Notifier.SetProperty(ref _canZoomOut, value);
    }

    public bool CanEditSegments
    {
        get => _canEditSegments;
        set => Notifier.SetProperty(ref _canEditSegments, value);
    }

    /// <summary>
    /// Also drives the save caption: true shows 'Save' and false shows 'Saved'; SetDeposition sets
    /// the caption itself after clearing the flag.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set
        {
            if (!Notifier.SetProperty(ref _hasUnsavedChanges, value,
                out _)) return;

            SaveCaption = value ? "Save" : "Saved";

            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }
    }

    /// <summary>
    /// Loaded from and written back to the autosave interval setting when the view appears and
    /// disappears, and read by the timer, SetDeposition and CanClose.
    /// </summary>
    public bool AutoSave
    {
        get => _autoSave;
        set => Notifier.SetProperty(ref _autoSave, value);
    }

    public ITranscriptLineViewModel? FirstSelectedTranscriptLine
        => SelectedTranscriptLines.FirstOrDefault();

    /// <summary>
    /// Falls back to the picker prompt text when no deposition is selected.
    /// </summary>
    public string SelectedDepositionLabel
        => SelectedDeposition?.GetLabel() ?? "Choose Transcript...";

    /// <summary>
    /// The interface exposes read-only views of the three lists, so callers through it cannot
    /// change them.
    /// </summary>
    IReadOnlyArray<ITranscriptSegmentViewModel> ITranscriptSyncherViewModel.Segments
        => Segments.ReadOnly;

    IReadOnlyArray<ITranscriptLineViewModel> ITranscriptSyncherViewModel.TranscriptLines
        => TranscriptLines.ReadOnly;

    IReadOnlyArray<ITranscriptLineViewModel> ITranscriptSyncherViewModel.SelectedTranscriptLines
        => SelectedTranscriptLines.ReadOnly;

    /// <summary>
    /// Created in the constructor with this instance; Refresh is called when the deposition or the
    /// segments change.
    /// </summary>
    public IAutoSyncViewModel AutoSyncModel { get; }

    /// <summary>
    /// Dialog captions and result for the dialog contract; Result is set by TryClose(DialogResult)
    /// only after the window actually closed.
    /// </summary>
    public string? YesOkCaption { get; set; }
    public string? NoCaption { get; set; }
    public string? CancelCaption { get; set; }

    public DialogResult Result { get; set; }

    // Sync Problems
    public bool IsSyncProblemsOpen
    {
        get => _isSyncProblemsOpen;
        set => Notifier.SetProperty(ref _isSyncProblemsOpen, value);
    }

    public bool HasSyncProblems => SyncProblems.Count > 0;

    /// <summary>
    /// Reloads the current deposition's lines from the repository while keeping the same top line
    /// index on screen.
    /// </summary>
    public Task ReloadTranscriptLines()
        => LoadTranscriptLines(SelectedDeposition, true);

    public void ShowProSync()
    {
        AutoSyncModel.IsVisible = true;
    }

    /// <summary>
    /// A cancelled help command is reported as a missing topic through the app messenger.
    /// </summary>
    public async Task ShowProSyncMoreInfo()
    {
        var result = await Commands.ShowHelpTopic.Execute(HelpTopic.ProSyncAbout);

        if (result.IsCancelled)
        {
            ViewModelContext.AppMessenger.Notify("Help topic not found.");
        }
    }
    
    /// <summary>
    /// After a completed import it waits half a second, then marks the option with the highest
    /// AutoId as selected; a cancelled or failed import selects nothing. The wait comes before
    /// reading Depositions, which the DepositionsChanged handler rebuilds.
    /// </summary>
    public async Task ImportTranscripts()
    {
        var result = await Commands.Import
            .Execute(ImportTranscriptsCommandParameter);

        if (!result.IsCompleted) return;

        await Task.Delay(500);

        var item = Depositions.OrderByDescending(i => i.Value.AutoId)
            .FirstOrDefault();

        if (item is not null)
        {
            item.IsSelected = true;
        }
    }

    /// <summary>
    /// Lets the user edit the transcript text in a dialog working on cloned lines and, only when
    /// the dialog returns Yes, writes the edits back into the live line objects by index. Segments
    /// keep references to the line objects at their first and last page-lines, so after the
    /// write-back those objects' new page-line values give each segment's new range.
    /// </summary>
    public async Task EditText()
    {
        var depo = SelectedDeposition;
        var originalLines = TranscriptLines;

        if (depo is null || originalLines is null) return;

        // Fetch the start/stop line positions for each segment.
        var pglnIndexRangeBySegment =
            new Dictionary<ITranscriptSegmentViewModel, Tuple<
                ITranscriptLineViewModel, ITranscriptLineViewModel>>();

        foreach (var s in Segments)
        {
            var firstIndex = originalLines.ReadOnly.FindLineIndex(
                s.Item.Limit.FirstPageLine);
            var lastIndex = originalLines.ReadOnly.FindLineIndex(
                s.Item.Limit.LastPageLine);

            // A segment whose first page-line is not in the transcript gets no entry and keeps its
            // range; a missing last page-line is taken as the transcript's last line.
            if (firstIndex == -1) continue;
            if (lastIndex == -1)
                lastIndex = originalLines.Count - 1;

            // The tuple holds the line objects rather than indexes or page-lines, because those
            // same objects receive the edited values below.
            pglnIndexRangeBySegment.Add(s,
                Tuple.Create(originalLines[firstIndex],
                originalLines[lastIndex]));
        }

        var vm = _editTextFactory(CaseContext);

        // It's a copy of the lines as edited, with the times set, cleared or shifted but not yet
        // saved, which are written back below.
        var linesCopy = originalLines.Select(l => l.Clone(true, true))
            .ToReadOnly();

        vm.Lines.SetItems(linesCopy);
        vm.Deposition = depo;
        // The dialog opens at the page-line of the first selected line, or with no top line when
        // nothing is selected.
        vm.TopLine = SelectedTranscriptLines.FirstOrDefault()?.Item?.PageLine;

        // Show the dialog
        if (await vm.ShowDialog() != DialogResult.Yes)
            return;

        var updatedLines = vm.Lines;
        
        // Lines are matched by position: line i of the edited copy overwrites line i of the
        // original list.
        for (var i = 0; i < updatedLines.Count; i++)
        {
            var uLine = updatedLines[i];

            // When the edited list is longer, the edited line object itself is appended, so oLine
            // below is that same object and the copy is onto itself.
            if ((originalLines.Count - 1) < i)
            {
                // New lines (they are at the end)
                originalLines.Add(uLine);
            }

            var oLine = originalLines[i];
            var didTextChange = uLine.Item.Text != oLine.Item.Text;

            // A line counts as modified when its page-line or text differs; a change only in sync
            // info is copied without setting HasUnsavedChanges.
            if (uLine.Item.PageLine != oLine.Item.PageLine
                || didTextChange)
            {
                HasUnsavedChanges = true;
                oLine.IsTextModified = true;
            }

            uLine.Item.CopyTo(oLine.Item);
            oLine.SyncInfo = uLine.SyncInfo;
            oLine.IsFirstInSegment = uLine.IsFirstInSegment;
            oLine.Segment = uLine.Segment;

            oLine.RaisePropertyChanged();
        }

        // Originals past the end of the edited list are removed from the end; for example 120
        // originals and 118 edited lines remove indexes 118 and 119.
        var extra = originalLines.Count - updatedLines.Count;

        if (extra > 0)
        {
            originalLines.RemoveRange(updatedLines.Count, extra);
        }

        foreach (var segPair in pglnIndexRangeBySegment)
        {
            var limit      = segPair.Key.Item.Limit;
            var firstPGLN  = segPair.Value.Item1.Item.PageLine;
            var lastPGLN   = segPair.Value.Item2.Item.PageLine;

            // The first segment in the map is stretched to start at the first edited line and the
            // last one to end at the last edited line, so lines added or removed at either end
            // stay covered. With a single segment both apply.
            if (segPair.Key == pglnIndexRangeBySegment.First().Key)
            {
                firstPGLN = updatedLines.First().Item.PageLine;
            }
            if (segPair.Key == pglnIndexRangeBySegment.Last().Key)
            {
                lastPGLN = updatedLines.Last().Item.PageLine;
            }

            segPair.Key.PageLineRange = new PageLineRange(firstPGLN, lastPGLN);
        }

        // Only the edit time is stamped here; HasUnsavedChanges was set above only if a page-line
        // or text changed.
        _lastModified = DateTime.Now;
    }

    public void HideInstructions()
    {
        ShowInstructions = false;
    }

    /// <summary>
    /// Finds the time window a line may be synced to within video videoId: from the start of the
    /// nearest earlier line synced to that video, or zero, to the start of the nearest later one,
    /// or the segment's duration. For example, neighbours starting at 00:12.3 and 00:15.0 give 12.3
    /// to 15.0; with no synced neighbours a 10-minute segment gives 0 to 10:00. It returns false
    /// for an empty transcript or when the two bounds are out of order.
    /// </summary>
    protected bool TryGetSynchableRange(
        ITranscriptLineViewModel line, int videoId,
        TimeSpan segmentDuration, out TimeRange range)
    {
        range = TimeRange.Empty;

        var lines = TranscriptLines.ReadOnly;

        if (lines.Count == 0) return false;

        // LineIndex is used as the position in lines, so Take and Skip split the list just before
        // and just after this line.
        var lineIndex = line.LineIndex;

        var prevPreviousSynced = lines
            .Take(lineIndex)
            .Reverse()
            .FirstOrDefault(l => l.IsSynced
                && l.SyncInfo.SegmentBarcodeId == videoId);

        var previousStart = prevPreviousSynced
                 ?.SyncInfo.VideoTimeRange.Begin
                 ?? TimeSpan.Zero;

        var nextNext = lines
            .Skip(lineIndex + 1)
            .FirstOrDefault(l => l.IsSynced
                && l.SyncInfo.SegmentBarcodeId == videoId);

        var nextEnd = nextNext
            ?.SyncInfo.VideoTimeRange.Begin
            ?? segmentDuration;

        if (nextEnd < previousStart)
        {
            // Unable to set playpos.  Invalid segment and line start times.
            return false;
        }

        range = new TimeRange(previousStart, nextEnd);

        return true;
    }

    /// <summary>
    /// Lets the user type a timecode for one line, limited to the window from TryGetSynchableRange,
    /// then applies it through SetTimecode. The video comes from the line's own segment id, so a
    /// line whose id is zero or less always gets the warning below.
    /// </summary>
    public async Task EditTimecode(ITranscriptLineViewModel current)
    {
        ShowInstructions = false;

        var lines = TranscriptLines.ReadOnly;

        if (current is null || lines.Count == 0)
            return;

        var videoId = current.SyncInfo.SegmentBarcodeId;

        // Falls back to SelectedSegment when no segment has the line's id, but an id of zero or
        // less still stops below.
        var selectedSegment = Segments.FirstOrDefault(
            s => s.Item?.Limit?.SegmentBarcodeId == videoId)
            ?? SelectedSegment;

        if (selectedSegment is null || videoId <= 0)
        {
            var message = "Please choose a media segment for this line" +
                " before editing its timecode.";

            await NavigationService.ShowWarningDialog(message,
                title: "Edit Timecode");

            return;
        }

        // Get the synch range, which is limited by previous and next
        // line's timecode.
        if (!TryGetSynchableRange(current, videoId,
            selectedSegment.Duration, out var range))
        {
            var message = "This timecode can't be set due to invalid" +
                " sync times."
                + Str.Nl2
                + "Please correct the synced lines" +
                " before editing this one.";

            await NavigationService.ShowWarningDialog(message,
                title: "Edit Timecode");

            return;
        }

        // Adjust the range so it excludes the previous tenths
        var msTenths = Math.Min(range.Begin.RoundDown(1).TotalMilliseconds,
            range.End.TotalMilliseconds);

        // Math.Min keeps the rounded begin from passing End, so the range the prompt gets is never
        // reversed.
        range = new TimeRange(TimeSpan.FromMilliseconds(msTenths), range.End);

        // The prompt starts at the line's current begin, rounded the same way, and the result is
        // compared against this value.
        var originalTime = current.SyncInfo.VideoTimeRange.Begin.Round(1);

        var prompt = _timecodePromptFactory();

        prompt.Minimum = range.Begin;
        prompt.Maximum = range.End;

        prompt.Prompt = "Please enter a timecode:";
        prompt.DisplayName = "Edit Timecode";
        prompt.TimecodeValue = originalTime;

        if (await prompt.ShowDialog() != DialogResult.Yes)
            return;

        var result = prompt.TimecodeValue;

        // An unchanged value on an already synced line does nothing; on an unsynced line the same
        // value is still applied, which syncs it.
        if (current.IsSynced && result == originalTime) return;
        
        await SetTimecode(result, videoId, current);

        HasUnsavedChanges = true;
        _lastModified = DateTime.Now;
    }

    /// <summary>
    /// Shifts the start of each selected line together with
    /// the end of the line before it.
    /// </summary>
    public async Task StepTimecode(TimeSpan delta)
    {
        // Needs a selection and a selected segment with a positive id; the segment itself is not
        // used further here.
        if (!TryGetSelectedLines(out var selectedLines,
            out _, out var lines)) return;

        ShowInstructions = false;

        var didStep = false;

        // The line edits run through the main-thread dispatcher, so the bound line objects change
        // on that thread.
        await ((IAppContext)OblaRoContext).MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var current in selectedLines)
            {
                // Get previous; the current line must be synced
                var prevIndex = (current?.LineIndex ?? -1) - 1;

                // The first transcript line and unsynced lines are skipped, since there is no
                // earlier line whose end can move with them.
                if (prevIndex < 0 || !current!.IsSynced)
                    continue;

                var previous = lines[prevIndex];
                // Example: previous 10.0 to 12.0 and current 12.0 to 15.0 with delta +0.5 give
                // previous 10.0 to 12.5 and current 12.5 to 15.0.
                var newCurrentStart = current.SyncInfo.VideoTimeRange.Begin + delta;

                // Don't create an invalid setting.
                var prevStartTooLate = newCurrentStart <= previous.SyncInfo.VideoTimeRange.Begin;
                var curStartTooLate = newCurrentStart >= current.SyncInfo.VideoTimeRange.End;

                // A step that would leave either line empty or reversed skips that line only; the
                // other selected lines still move.
                if (prevStartTooLate || curStartTooLate)
                    continue;

                previous.SyncInfo = previous.SyncInfo.WithVideoTimeRange(new TimeRange(
                    previous.SyncInfo.VideoTimeRange.Begin, newCurrentStart));

                // Only the current line is flagged as edited; the previous line just gets its new
                // end.
                current.SyncInfo = current.SyncInfo.WithVideoTimeRange(new TimeRange(
                    newCurrentStart, current.SyncInfo.VideoTimeRange.End),
                    isEdited: true);

                didStep = true;
            }
        });

        // When every line was skipped, nothing is marked changed and validation does not run.
        if (!didStep) return;

        HasUnsavedChanges = true;

        await ValidateSync();

        _lastModified = DateTime.Now;
    }

    public async Task ShiftTimecodes()
    {
        if (!TryGetSelectedLines(out var selectedLines,
            out _, out var lines)) return;

        ShowInstructions = false;

        // TryGetRange checks the selection and yields the smallest and largest offset allowed,
        // which bound the prompt; any problem is shown as a warning and nothing changes.
        if (!TranscriptTimecodeShift.TryGetRange(
            lines, selectedLines, out var range,
            out var problem))
        {
            var message = problem switch
            {
                TranscriptTimecodeShift.TimecodeShiftProblem.NoSyncedLines
                    => "No synced lines were found in the selection.",
                TranscriptTimecodeShift.TimecodeShiftProblem.MultipleSegments
                    => "Lines across multiple video segments were selected.",
                TranscriptTimecodeShift.TimecodeShiftProblem.InvalidSyncTimes
                    => "Invalid sync times were found for the lines.",
                _ => "An unknown error occurred."
            };

            await NavigationService.ShowWarningDialog(message,
                title: "Shift Timecodes");

            return;
        }

        var prompt = _offsetPromptFactory();

        prompt.Minimum = range.Minimum;
        prompt.Maximum = range.Maximum;
        prompt.Prompt = "Please enter a valid timecode, such as "
            + Str.Nl2 + "(+1.5, -0:02.25, 3; no sign shifts forward)";

        prompt.DisplayName = "Shift Timecodes";

        if (await prompt.ShowDialog() != DialogResult.Yes) return;

        // At this point the sync is valid; so apply changes
        var didShift = false;

        // Apply runs on the main thread and reports whether any line moved; ValidateSync then
        // refreshes SyncProblems.
        await ((IAppContext)OblaRoContext).MainThreadDispatcher
            .InvokeAsync(() => didShift = TranscriptTimecodeShift
                .Apply(lines, selectedLines, prompt.OffsetValue));

        if (!didShift)
            return;

        HasUnsavedChanges = true;

        await ValidateSync();
        _lastModified = DateTime.Now;
    }

    public async Task ClearTimecode()
    {
        if (!TryGetSelectedLines(out var selectedLines,
            out _, out var lines)) return;

        ShowInstructions = false;

        // The toolkit clears all selected lines at once, in page-line order.
        await TranscriptToolkit.ClearTimecode(selectedLines);

        // Reselect the line above to refresh
        var prevLineIndex = selectedLines[0].LineIndex - 1;

        // The selection moves to the line above the first cleared line; when the first transcript
        // line was cleared the selection is left as it was.
        if (prevLineIndex >= 0)
        {
            SelectedTranscriptLines.SetItems(lines[prevLineIndex]);
        }

        HasUnsavedChanges = true;

        OnTranscriptViewChanged();
        await ValidateSync();

        _lastModified = DateTime.Now;
    }

    /// <summary>
    /// Collects the selected lines ordered by page-line, the segment equivalent to SelectedSegment,
    /// and the whole line list; returns true only when at least one line is selected and that
    /// segment has a positive id. The out values are filled even when it returns false.
    /// </summary>
    public bool TryGetSelectedLines(out IReadOnlyArray<ITranscriptLineViewModel> selectedLines,
        out ITranscriptSegmentViewModel? segment,
        out IReadOnlyArray<ITranscriptLineViewModel> allLines)
    {
        allLines = TranscriptLines.ReadOnly;

        // Order by page and line
        selectedLines = SelectedTranscriptLines
            .OrderBy(l => l.Item.PageLine)
            .ToReadOnly();

        // Matched by IsEquivalent rather than by reference, so the instance returned is the one
        // held in Segments.
        segment = Segments.FirstOrDefault(
            s => s.Item.IsEquivalent(SelectedSegment?.Item));

        return selectedLines.Count > 0
            && segment?.Item?.Limit?.SegmentBarcodeId > 0;
    }

    /// <summary>
    /// Sets a timecode for the selected transcript line.
    /// </summary>		
    public async Task SetTimecode()
    {
        if (!HasLoadedMedia) return;

        if (!TryGetSelectedLines(out var selectedLines,
            out var segment, out var lines))
            return;

        ShowInstructions = false;
        
        // The playback position is captured first, before any dialog below can pause or move it.
        var syncBegin = TimelineModel.Position;
        var selectedLine = selectedLines[0];
        var lineIndex = selectedLine.LineIndex;
        var videoId = segment!.Item!.Limit!.SegmentBarcodeId;

        var wasPlaying = IsPlaying;

        // While playing, the stamp goes to the line after the selected one; with the last line
        // selected there is no such line, so it returns.
        if (wasPlaying)
        {
            if (lineIndex == lines.Count - 1) return;
        }

        var line = wasPlaying ? lines[lineIndex + 1] : selectedLine;

        // The nearest synced lines on either side of the selected line, in any segment, are
        // checked so segment ids never decrease down the transcript.
        var prev = lines.Take(lineIndex)
           .LastOrDefault(l => l.IsSynced);

        var next = lines.Skip(lineIndex + 1)
            .FirstOrDefault(l => l.IsSynced);

        // With no synced neighbour the defaults -1 and int.MaxValue always pass. Example: a
        // previous line synced to segment 3 blocks syncing to segment 2.
        var prevVideoId = prev?.SyncInfo.SegmentBarcodeId ?? -1;
        var nextVideoId = next?.SyncInfo.SegmentBarcodeId ?? int.MaxValue;

        if (prevVideoId > videoId)
        {
            var msg = $"This line can't be synced to media segment {videoId} because the previous" +
                $" synced line is already synced to media segment {prevVideoId}."
                + Str.Nl2
                + "Please be sure all media segments are synced in order.";

            await NavigationService.ShowWarningDialog(msg, title: "Error");

            return;
        }

        if (videoId > nextVideoId)
        {
            var msg = $"This line can't be synced to media segment {videoId} because the next" +
                $" synced line is already synced to media segment {nextVideoId}."
                + Str.Nl2
                + "Please be sure all media segments are synced in order.";

            await NavigationService.ShowWarningDialog(msg, title: "Error");

            return;
        }

        // Unlike the order check above, this window uses only neighbours synced to the same video.
        if (!TryGetSynchableRange(line, videoId,
            segment.Duration, out var range))
        {
            var message = "This timecode can't be set due to invalid" +
                " sync times." + Str.Nl2
            + "Please correct the synced lines" +
            " before editing this one.";

            await NavigationService.ShowWarningDialog(message, title: "Error");

            return;
        }

        // If the selection isn't in range,
        // prompt the user to set the playback position
        if (!range.Contains(syncBegin))
        {
            // Out of range: playback pauses, and answering 'Adjust Position' (Yes) seeks to the
            // window's start and restores the original selection; either way no timecode is set.
            if (wasPlaying)
                _ = Pause()
                    .HandleFaulted();

            var msg = MessageBox.Create(
                $"The timecode for this line must be between {range.Begin.ToDurationString()}" +
                    $" and {range.End.ToDurationString()}." +
                    $"{Str.Nl2}To set the media playback position to {range.Begin.ToDurationString()}" +
                    $", click the 'Adjust Position' button below." +
                    $"{Str.Nl2}Once the playback position is in range," +
                    $" press Enter to begin playback, or Space to set" +
                    $" the timecode and begin playback.",
                    "Set Timecode",
                    "Adjust Position",
                    "OK",
                    null,
                    MessageBoxIcon.Information,
                    MessageBoxButtonOrder.LeftToRight);

            if (await NavigationService.ShowMessageDialog(msg) == DialogResult.Yes)
            {
                if (Globals.HasFeature_Obsidian)
                    ObsidianPlayback.Seek(this, range.Begin);
                else
                    await Content.Timeline.Seek(
                        range.Begin, TimelineSeekOrigin.Begin);

                SelectedTranscriptLines.SetItems(selectedLines);
            }

            return;
        }

        // The position lies inside the window, so it is applied to the chosen line.
        await SetTimecode(syncBegin, videoId, line);

        // When the next line was stamped during playback, the selection moves to it and the view
        // recenters on it.
        if (line != selectedLine)
        {
            SelectedTranscriptLines.SetItems(line);
            OnTranscriptViewChanged();
        }

        HasUnsavedChanges = true;

        // A stamp made while paused starts playback; during playback it just keeps running.
        if (!wasPlaying)
            // Play the media
            _ = Play().HandleFaulted();

        _lastModified = DateTime.Now;
    }

    /// <summary>
    /// Applies a begin time to a line through the toolkit, passing the full line and segment lists
    /// along with the segment that has id videoId. Without such a segment it returns silently; a
    /// toolkit error is shown as a warning naming the line's page-line and leaves _lastModified
    /// unchanged.
    /// </summary>
    protected async Task SetTimecode(TimeSpan syncBegin, int videoId,
        ITranscriptLineViewModel line)
    {
        var segments = Segments.ReadOnly;
        var lines = TranscriptLines.ReadOnly;

        var segment = segments.FirstOrDefault(
            s => s.Item?.Limit?.SegmentBarcodeId == videoId);

        if (segment is null) return;

        var lineIndex = line.LineIndex;

        try
        {
            await TranscriptToolkit.SetTimecode(
                syncBegin, line, segment, lines, segments);

            _lastModified = DateTime.Now;
        }
        catch (Exception ex)
        {
            var msg = "An error occurred while setting the timecode for line "
                + line.PageLine + ":" + Str.Nl2 + ex.Message;

            await NavigationService.ShowWarningDialog(msg, title: "Error");
        }
    }

    /// <summary>
    /// Saves the selected deposition's segments and lines through the toolkit on a thread-pool
    /// task. While it runs, IsSaving keeps CanSave and IsBusy false and IsEnabled disables the
    /// window; the finally block restores both and stamps _lastSaved whether or not the save
    /// succeeded. A cancellation is swallowed without a message; any other error is shown as a
    /// warning and HasUnsavedChanges stays true.
    /// </summary>
    public async Task SaveTranscript()
    {
        try
        {
            var depo = SelectedDeposition;

            // Returning here still runs the finally block, so _lastSaved is stamped even though
            // nothing was saved.
            if (depo is null)
            {
                return;
            }

            IsSaving = true;
            IsEnabled = false;

            await Task.Run(async () =>
            {
                var transcript = depo.Transcript;
                var segments = Segments.ReadOnly;
                var lines = TranscriptLines.ReadOnly;

                if (depo is null || lines is null || transcript is null)
                {
                    throw new Exception("No transcript content was found.");
                }

                await TranscriptToolkit.SaveTranscript(
                    depo, segments, lines, CaseContext.Repository);

                // Cleared only after the toolkit has finished, so a failed save keeps the changes
                // marked.
                HasUnsavedChanges = false;

                ViewModelContext.AppMessenger.Notify(
                    $"Transcript saved: '{depo.Id}'");
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            var msg = "An error occurred while checking the transcript:"
                + Str.Nl2 + ex.Message;

            await NavigationService.ShowWarningDialog(msg, title: "Error");
        }
        finally
        {
            IsSaving = false;
            IsEnabled = true;
            _lastSaved = DateTime.Now;
        }
    }

    /// <summary>
    /// Holds the busy state across both steps; SaveTranscript's own finally resets IsSaving and
    /// IsEnabled before TryClose runs, and this finally resets them again.
    /// </summary>
    public async Task SaveTranscriptAndClose()
    {
        try
        {
            IsSaving = true;
            IsEnabled = false;

            await SaveTranscript();

            await TryClose(DialogResult.Yes);
        }
        finally
        {
            IsSaving = false;
            IsEnabled = true;
        }
    }

    public void ResetFilters()
    {
        DepositionFilter = null;
    }

    /// <summary>
    /// Switches the window to another deposition. Pending changes are first saved silently when
    /// AutoSave is on, or the user picks save, discard or cancel, where cancel keeps the current
    /// deposition loaded. The lines and segments then come from the sync service's current job when
    /// it is for the same deposition, or are built afresh from the repository, and the unsaved flag
    /// is cleared.
    /// </summary>
    public async Task SetDeposition(Deposition? deposition)
    {
        if (deposition is null) return;

        // Current transcript has unsaved edits
        if (HasUnsavedChanges)
        {
            if (AutoSave)
            {
                await SaveTranscript();
            }
            else
            {
                var message = "There are unsaved changes made to the current transcript."
                    + Str.Nl2 + "Do you want to save your changes"
                    + " before opening another transcript?";

                var vm = NavigationService.CreateMessageDialog();

                vm.Icon = MessageBoxIcon.Question;
                vm.Configure(message, "Save Changes", "Save Changes",
                    "Discard Changes", "Cancel");

                vm.ButtonOrder = MessageBoxButtonOrder.RightToLeft;

                // Yes saves, No falls through and drops the edits, Cancel returns.
                var result = await vm.ShowDialog();

                // Canceled
                if (result == DialogResult.Cancel)
                    return;

                if (result == DialogResult.Yes)
                    await SaveTranscript();
            }
        }

        // Cleared before loading, so neither path shows the previous deposition's problems or
        // segments.
        SyncProblems.Clear();
        Segments.Clear();

        // If this deposition was the currently loaded
        // transcript job, see if we can use the already-loaded
        // editable transcript.
        if (TryGetAlignmentJob(deposition, out var job))
        {
            // The job's own line and segment view models are reused as they are, along with any
            // edits they hold.
            var lines = job.AllLines.ToReadOnly();

            Transcript.SetLines(lines);

            SelectedTranscriptLines.SetItems(lines[0]);

            SelectedDeposition = deposition;

            // Both view bounds are reset; the top line is set again on a background task after a
            // 100 ms delay.
            TranscriptTopLine = null;
            TranscriptBottomLine = null;

            var segments = job.AllSegments.ToReadOnly();
            // Segments that have children of their own disable segment editing.
            var hasChildren = segments.Count > 0
                && segments.Any(s => s.Item.HasChildren);
            var isSynced = segments.Count > 0
                && segments[0].Item.IsTranscriptSynced();

            CanEditSegments = !hasChildren;

            // In this path the job's segments are shown even when unsynced, and SetSelectedSegment
            // loads the first one's media before PrepareSegments starts in the background.
            Segments.SetItems(segments);
            await SetSelectedSegment(segments.FirstOrDefault());

            _ = PrepareSegments(segments)
                .HandleFaulted();

            HideInstructions();

            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                TranscriptTopLine = lines[0];
            }).HandleFaulted();
        }
        else
        {
            // Otherwise, create the view models from the original models
            await LoadTranscriptLines(deposition, false);

            // Built from the deposition's children, which LoadTranscriptLines has just loaded from
            // the repository.
            var segments = deposition.Children.ReadOnly
                .SelectToReadOnly(s => _segmentFactory(s, CaseContext));
            var hasChildren = segments.Count > 0
                && segments.Any(s => s.Item.HasChildren);
            var isSynced = segments.Count > 0
                && segments[0].Item.IsTranscriptSynced();

            CanEditSegments = !hasChildren;

            // The segment list is shown only when the first segment is synced; otherwise it stays
            // empty with no selected segment, even though the children were created.
            if (!isSynced)
            {
                Segments.Clear();
                await SetSelectedSegment(null);
            }
            else
            {
                Segments.SetItems(segments);
                await SetSelectedSegment(segments.FirstOrDefault());

                _ = PrepareSegments(segments)
                    .HandleFaulted();

                // Instructions are hidden only when some line already carries a sync time.
                if (TranscriptLines.ReadOnly.Any(
                    l => l.IsSynced))
                    HideInstructions();
            }
        }

        OnPropertyChanged(nameof(HasAnySegments));

        // Loading counts as a clean state; the caption is set again because HasUnsavedChanges may
        // already have been false, in which case its setter does nothing.
        HasUnsavedChanges = false;
        SaveCaption = "Save";
    }

    private async Task LoadTranscriptLines(
        Deposition? depo, bool keepTopLine)
    {
        var transcript = depo?.Transcript;
        // Taken before anything changes: a missing transcript file is reported only when lines
        // were showing before, such as on a reload.
        var didClear = TranscriptLines.Count > 0;
        var topLineIndex = TranscriptTopLine?.LineIndex ?? 0;

        if (!keepTopLine) topLineIndex = 0;
        
        TranscriptTopLine = null;
        SyncProblems.Clear();

        if (depo is null || transcript is null)
        {
            Transcript.SetLines(ReadOnlyArray<ITranscriptLineViewModel>.Empty);
            return;
        }

        using (var repo = await CaseContext.Repository.OpenRead())
        {
            if (!await repo.Exists(depo))
            {
                Transcript.SetLines(ReadOnlyArray<ITranscriptLineViewModel>.Empty);
                return;
            }

            // The child count and children are read from the repository, so the deposition's
            // Children are current when SetDeposition builds segments from them.
            depo.ChildCount = await repo.GetChildCount(depo);

            await depo.LoadChildren(repo);
        }

        if (!depo.TryGetTranscriptLines(out var orig))
        {
            var transcriptPath = transcript.GetAbsoluteFilePath();

            if (didClear && !OblaRoContext.FileManager.IsFile(transcriptPath))
            {
                NavigationService.ShowWarningDialog("Transcript file not found:" +
                    Str.Nl2 + transcriptPath).HandleFaulted();
            }

            Transcript.SetLines(ReadOnlyArray<ITranscriptLineViewModel>.Empty);

            return;
        }

        // Working on deep clones leaves the deposition's own stored lines unchanged by edits made
        // here.
        var lines = TranscriptToolkit.CreateLineModels(orig
            .SelectClonesToArray(deepCopy: true), depo)
            .AsReadOnlyArray();

        Transcript.SetLines(lines);

        SelectedTranscriptLines.SetItems(lines[0]);

        SelectedDeposition = depo;

        TranscriptBottomLine = null;

        _ = Task.Run(async () =>
        {
            await Task.Delay(100);
            TranscriptTopLine = lines[topLineIndex];
        }).HandleFaulted();
    }

    /// <summary>
    /// Yields the sync service's current job and returns true only when that job's deposition is
    /// equivalent to depo; job may still hold a different deposition's job when it returns false.
    /// </summary>
    private bool TryGetAlignmentJob(
        Deposition? depo,
        out ITranscriptSyncJob? job)
    {
        job = null;

        if (depo is null) return false;

        job = SyncService.Current;

        if (job is null || !job.Deposition.IsEquivalent(depo))
            return false;

        return job is not null;
    }

    /// <summary>
    /// With the autosave feature, AutoSave is on exactly when the stored interval is positive; the
    /// timer starts, and the deposition list and zoom flags are refreshed each time the view
    /// appears.
    /// </summary>
    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        if (Globals.HasFeature_Transcripts_Autosave)
        {
            AutoSave = AppSettings.Designations.TranscriptSyncherAutoSaveInterval
                > TimeSpan.Zero;
        }
        
        AutoSaveTimer.Start();

        RefreshContent();
    }

    /// <summary>
    /// Stops the autosave timer and writes the AutoSave choice back as the interval setting: the
    /// default interval when on, zero when off, which OnViewAppeared reads next time. Playback is
    /// paused and the media released, and HasLoadedMedia is cleared so SetTimecode waits for media
    /// again.
    /// </summary>
    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();

        AutoSaveTimer.Stop();

        if (Globals.HasFeature_Transcripts_Autosave)
        {
            var interval = AutoSave
                ? Constants.TranscriptSyncherAutoSaveIntervalDefault
                : TimeSpan.Zero;

            AppSettings.Designations.TranscriptSyncherAutoSaveInterval
                = interval;
        }

        HasLoadedMedia = false;

        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Pause(this);
            DetachContentHost().HandleFaulted();
        }
        else
        {
            Content.Timeline.Pause().HandleFaulted();
            Content.Clear();
        }
    }

    private async Task DetachContentHost()
    {
        var host = ContentHost;
        host.Detach();
        await host.StopRenderLoop();
    }

    /// <summary>
    /// Runs every second but saves only when there are unsaved changes, AutoSave is on, no save is
    /// running, and both the last edit and the last save are older than the interval. For example,
    /// with a 30-second interval an edit 10 seconds ago waits, while an edit 35 seconds ago with a
    /// save 40 seconds ago proceeds. Because _lastSaved is stamped after a failed save too, a
    /// failure also waits a full interval before the next try.
    /// </summary>
    private void AutoSaveTimer_Elapsed(
        object? sender,
        System.Timers.ElapsedEventArgs e)
    {
        if (!HasUnsavedChanges || !AutoSave || IsSaving) return;

        var modTime = _lastModified;

        // A missing time counts as old enough.
        if (modTime.HasValue
            && modTime >= DateTime.Now -
            AppSettings.Designations.TranscriptSyncherAutoSaveInterval)
        {
            return;
        }

        var saveTime = _lastSaved;

        if (saveTime.HasValue
            && saveTime >= DateTime.Now -
            AppSettings.Designations.TranscriptSyncherAutoSaveInterval)
        {
            return;
        }

        _ = SaveTranscript()
            .HandleFaulted();
    }

    /// <summary>
    /// The active range is the whole timeline and the view range is five seconds from the current
    /// position, so at 1:00 the view shows 1:00 to 1:05.
    /// </summary>
    protected override bool TryGetTimelineRanges(out TimeRange active,
        out TimeRange view)
    {
        var timeline = TimelineModel.Timeline;

        active = timeline.TotalRange;
        var start = timeline.Position;
        var range = start + TimeSpan.FromSeconds(5);

        view = new TimeRange(start, range);

        return true;
    }

    /// <summary>
    /// The Obsidian path uses the same five-second window, starting from the seed position.
    /// </summary>
    protected override TimeRange GetInitialViewRange_Obsidian(
        TimelineViewSeed seed)
    {
        return new TimeRange(seed.Position, seed.Position + TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Follows playback in the transcript: the segment-relative position plus the segment's
    /// StartTime gives a time on the combined timeline that OnSegmentsChanged lays out, and the
    /// line at that time is selected when it belongs to the selected segment. For example, with
    /// StartTime 10:00 a position of 0:30 looks up 10:30.
    /// </summary>
    protected override void OnTimelinePositionChanged(TimeSpan position)
    {
        base.OnTimelinePositionChanged(position);

        var selectedSegment = SelectedSegment;
        var lines = TranscriptLines.ReadOnly;

        if (selectedSegment is null) return;

        var t = selectedSegment.Item.Limit?.StartTime
            ?? TimeSpan.Zero;

        position += t;

        var index = lines.FindLineIndex(position);

        // When no line covers the time, the fallback below runs only if the combined time is zero,
        // and selects the first line in the segment's page-line range that is synced to this
        // segment.
        if (index < 0)
        {
            if (position == TimeSpan.Zero)
            {
                var pgln = selectedSegment.PageLineRange;
                var firstIndex = lines.FindLineIndex(pgln.Begin);
                var lastIndex = lines.FindLineIndex(pgln.End);

                if (firstIndex >= 0 && lastIndex >= 0)
                {
                    for (var i = firstIndex; i <= lastIndex; i++)
                    {
                        var l = lines[i];

                        if (l.IsSynced && l.SyncInfo.SegmentBarcodeId
                            == selectedSegment.Item.Limit!.SegmentBarcodeId)
                        {
                            SelectedTranscriptLines.SetItems(l);

                            if (IsPlaying)
                                OnTranscriptViewChanged();

                            break;
                        }
                    }
                }
            }

            return;
        }

        var line = lines[index];

        // A line found at that time but synced to another segment leaves the selection unchanged.
        if (line.SyncInfo.SegmentBarcodeId == selectedSegment.Item.Limit!.SegmentBarcodeId)
        {
            SelectedTranscriptLines.SetItems(line);

            if (IsPlaying)
                OnTranscriptViewChanged();
        }
    }

    /// <summary>
    /// Keeps IsFirstInSelection true on only the lowest-indexed selected line and, when that line
    /// belongs to a different synced segment, switches the preview to it. The switch happens for a
    /// synced line at any time, or for any line while paused; when paused the media is then sought
    /// to the line.
    /// </summary>
    protected async Task OnSelectedTranscriptLinesChanged(IReadOnlyList<ITranscriptLineViewModel> selected,
        IReadOnlyList<ITranscriptLineViewModel> removedFromSelection)
    {
        OnPropertyChanged(nameof(HasSelectedTranscriptLine));
        OnPropertyChanged(nameof(FirstSelectedTranscriptLine));
        
        // Update "first selected line"-ness information.

        foreach (var removed in removedFromSelection)
        {
            // Lines leaving the selection are cleared first, so none of them keeps the flag.
            removed.IsFirstInSelection = false;
        }
        
        // Sorted by LineIndex because the selection order need not follow transcript order.
        var sortedSelected = selected.OrderBy(s => s.LineIndex).ToList();
        
        if (sortedSelected.Count == 0)
            return; // Nothing selected

        var firstSelected = sortedSelected[0];
        firstSelected.IsFirstInSelection = true;
        
        foreach (var other in sortedSelected.Skip(1))
        {
            other.IsFirstInSelection = false;
        }

        // Now, did the selection change a segment?
        // If so, load that segment as a preview.

        var selectedSegment = GetSegment(firstSelected.SyncInfo.SegmentBarcodeId);

        var lineIsSynced = firstSelected.IsSynced;
        var isPaused = !IsPlaying;
        
        var isSegmentSynced = selectedSegment != null
            && selectedSegment.Item.IsTranscriptSynced();
        
        // A line whose segment id is zero or less gets no segment from GetSegment, so
        // isSegmentSynced is false and no switch happens.
        var isDifferentSegment = firstSelected.SyncInfo.SegmentBarcodeId
                                 != SelectedSegment?.Item.Limit.SegmentBarcodeId;

        if ((lineIsSynced || isPaused) && isSegmentSynced && isDifferentSegment)
        {
            await SetSelectedSegment(selectedSegment);
            
            if (isPaused)
            {
                await SeekToSelectedLine();
            }
        }
    }

    /// <summary>
    /// Recenters the transcript on the first selected line, but only while media is playing.
    /// </summary>
    protected void OnTranscriptViewChanged()
    {
        if (!IsPlaying) return;

        var line = SelectedTranscriptLines?
            .FirstOrDefault();

        if (line is null) return;

        SetTranscriptMiddleLine(line);
    }

    /// <summary>
    /// The zoom buttons are enabled by comparing the current font size with the largest and
    /// smallest configured sizes; at the largest size CanZoomIn is false.
    /// </summary>
    private void RefreshZoom()
    {
        var settings = OblaRoContext.AppSettings.Designations;
        var maxFontSize = settings.TranscriptTextSizes.Max();
        var minFontSize = settings.TranscriptTextSizes.Min();

        CanZoomIn = settings.TranscriptTextStyle.Format.FontSize < maxFontSize;
        CanZoomOut = settings.TranscriptTextStyle.Format.FontSize > minFontSize;
    }

    private void RefreshContent()
    {
        RefreshDepositions();
        RefreshZoom();
    }

    /// <summary>
    /// Rebuilds the options from the toolkit's depositions sorted by Id; choosing an option calls
    /// SetDeposition for it without awaiting.
    /// </summary>
    private void RefreshDepositions()
    {
        var depos = TranscriptToolkit.Depositions;

        AllDepositions = depos.OrderBy(d => d.Id)
            .Select(d => RecordOption.Create(d, s =>
                {
                    SetDeposition(s).HandleFaulted();
                },
                _ => false))
            .ToReadOnly();
    }

    /// <summary>
    /// Case-insensitive substring match of the trimmed filter against each deposition Id; a null,
    /// empty or whitespace filter shows every deposition. For example 'dep-0' matches 'DEP-012' but
    /// not 'DEP1'.
    /// </summary>
    private void OnDepositionFilterChanged()
    {
        var filter = DepositionFilter?.Trim();

        if (string.IsNullOrWhiteSpace(filter))
        {
            Depositions = AllDepositions;
            return;
        }

        var items = AllDepositions.Where(
            d => d.Value.Id.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToReadOnly();

        Depositions = items;
    }

    /// <summary>
    /// Mirrors the first selected line into Transcript.SelectedLine, then runs the async selection
    /// handling without awaiting it.
    /// </summary>
    private void SelectedTranscriptLines_ItemsChanged(object? sender,
        CollectionChangeEventArgs<ITranscriptLineViewModel> e)
    {
        Transcript.SelectedLine = SelectedTranscriptLines.FirstOrDefault();
        _ = OnSelectedTranscriptLinesChanged(SelectedTranscriptLines.ReadOnly,
            e.Removed).HandleFaulted();
    }

    /// <summary>
    /// Rebuilds the deposition list when the toolkit reports a change; the synchronous method is
    /// wrapped as a task for the async event.
    /// </summary>
    private Task TranscriptToolkit_DepositionsChanged(object sender,
        EventArgs e)
    {
        return TaskHelper.InvokeAndReturnAsTask(RefreshDepositions);
    }

    private void SyncProblems_ItemsChanged(object? sender,
        CollectionChangeEventArgs<ITranscriptSyncProblemViewModel> e)
    {
        OnPropertyChanged(nameof(HasSyncProblems));
    }

    /// <summary>
    /// Shows this window through the navigation service and completes with its DialogResult.
    /// </summary>
    public Task<DialogResult> ShowDialog()
        => NavigationService.Show(this);

    /// <summary>
    /// Allows closing at once with no pending changes, after a silent save when AutoSave is on, or
    /// after asking: Save Changes saves and closes, Discard Changes closes without saving, and
    /// Cancel keeps the window open.
    /// </summary>
    protected override async Task<bool> CanClose()
    {
        if (!HasUnsavedChanges) return true;

        if (AutoSave)
        {
            await SaveTranscript();
            return true;
        }

        var message = "There are unsaved changes made to the current transcript."
            + Str.Nl2 + "Do you want to save your changes before closing?";

        var vm = NavigationService.CreateMessageDialog();

        vm.Icon = MessageBoxIcon.Question;
        vm.Configure(message, "Save Changes", "Save Changes",
            "Discard Changes", "Cancel");

        vm.ButtonOrder = MessageBoxButtonOrder.RightToLeft;

        var result = await vm.ShowDialog();

        // Save, and close
        if (result == DialogResult.Yes)
        {
            // Goes through the save-and-close path, which also calls TryClose(DialogResult.Yes) to
            // record the result.
            await SaveTranscriptAndClose();
            return true;
        }

        // Discard and close
        if (result == DialogResult.No)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Result is recorded only when the base TryClose actually closed the window.
    /// </summary>
    public async Task<bool> TryClose(DialogResult result)
    {
        if (!await TryClose()) return false;

        Result = result;

        return true;
    }

    /// <summary>
    /// Moves playback into the first selected line's time range, switching the selected segment
    /// first when the line belongs to another one. An unsynced line's range is widened back to the
    /// start of the last synced line before it, when that keeps the range ordered. If the current
    /// position is already inside the range nothing moves; otherwise it seeks 50 ms past the range
    /// start, clamped into the range. For example, a range of 12.0 to 15.0 with the position at
    /// 20.0 seeks to 12.05.
    /// </summary>
    public async Task SeekToSelectedLine()
    {
        var line = SelectedTranscriptLines.FirstOrDefault();
        var segment = SelectedSegment;

        if (line is null) return;

        if (segment?.Item?.Limit?.SegmentBarcodeId
            != line.SyncInfo.SegmentBarcodeId)
        {
            var switchedSegment = GetSegment(line.SyncInfo.SegmentBarcodeId);

            await SetSelectedSegment(switchedSegment);
        }

        var sTime = Globals.HasFeature_Obsidian
            ? TimelineModel.Position
            : Content.ActiveCanvas.Timeline.Position;

        var range = line.SyncInfo.VideoTimeRange;

        if (!line.IsSynced)
        {
            var lastSynced = TranscriptLines.ReadOnly.Take(line.LineIndex)
               .LastOrDefault(l => l.IsSynced);
            var start = lastSynced?.SyncInfo.VideoTimeRange.Begin
                ?? range.Begin;

            if (start <= range.End) // Otherwise the range is invalid
            {
                range = new TimeRange(start, range.End);
            }
        }

        if (!range.Contains(sTime))
        {
            sTime = range.Begin + TimeSpan.FromMilliseconds(50);
            sTime = sTime.Constrain(range);

            if (Globals.HasFeature_Obsidian)
                ObsidianPlayback.Seek(this, sTime);
            else
                await Content.ActiveCanvas.Timeline.Seek(sTime, TimelineSeekOrigin.Begin);
        }
    }

    /// <summary>
    /// Steps up through 50, 75, 100, 150 and 200 percent; at 200, or at any rate outside these
    /// steps such as 25, the rate stays as it is.
    /// </summary>
    public void IncreasePlaybackSpeed()
    {
        switch (PlaybackRate)
        {
			case 50: PlaybackRate = 75; break;
            case 75: PlaybackRate = 100; break;
            case 100: PlaybackRate = 150; break;
            case 150: PlaybackRate = 200; break;
            case 200: break;
            default: break;
        }
    }

    /// <summary>
    /// Steps down from 200 through 150, 100, 75 and 50; at 50, or at a rate outside these steps
    /// such as 25, nothing changes.
    /// </summary>
    public void DecreasePlaybackSpeed()
    {
        switch (PlaybackRate)
        {
            case 75: PlaybackRate = 50; break;
            case 100: PlaybackRate = 75; break;
			case 150: PlaybackRate = 100; break;
            case 200: PlaybackRate = 150; break;
            case 50: break;
            default: break;
        }
    }

    /// <summary>
    /// PlaybackRate is a percentage, so it is divided by 100 and 75 plays at 0.75x; the Obsidian
    /// path starts playback directly and returns a completed task.
    /// </summary>
    public Task Play()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Play(this, PlaybackRate / 100f);
            return Task.CompletedTask;
        }

        return Content.Timeline.ContinuouslySeek(PlaybackRate / 100f);
    }

    public Task Pause()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Pause(this);
            return Task.CompletedTask;
        }

        return Content.Timeline.Pause();
    }

    /// <summary>
    /// Reads the running state from whichever playback path the Obsidian feature selects, matching
    /// Play and Pause.
    /// </summary>
    public bool IsPlaying => Globals.HasFeature_Obsidian
        ? IsPlaybackRunning
        : Content.Timeline.IsPlaying;

    /// <summary>
    /// Seeks relative to the current position; a negative delta moves back.
    /// </summary>
    public Task SeekRelative(TimeSpan delta)
    {
        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.SeekRelative(this, delta);
            return Task.CompletedTask;
        }

        return Content.Timeline.Seek(delta, TimelineSeekOrigin.Current);
    }

    public Task SeekToStart()
    {
        if (Globals.HasFeature_Obsidian)
        {
            ObsidianPlayback.Seek(this, TimeSpan.Zero);
            return Task.CompletedTask;
        }

        return Content.Timeline.Seek(TimeSpan.Zero, TimelineSeekOrigin.Begin);
    }

    /// <summary>
    /// Toggles video play/pause.
    /// </summary>	
    public Task TogglePlayPause()
    {
        if (!IsPlaying)
            return Play();
        else
            return Pause();
    }

    /// <summary>
    /// Ids of zero or less never match, so a line with no segment id yields null.
    /// </summary>
    protected ITranscriptSegmentViewModel? GetSegment(int videoId)
    {
        return videoId <= 0 ? null :
            Segments.FirstOrDefault(s =>
            s.Item?.Limit?.SegmentBarcodeId == videoId);
    }

    /// <summary>
    /// Moves the selected segment one place later; OnSegmentsChanged then renumbers the segments in
    /// their new order and moves each synced line to its segment's new id, so lines stay with their
    /// video. Nothing happens at the end of the list or with no selection.
    /// </summary>
    public async Task MoveSelectedSegmentDown()
    {
        var currentSeg = SelectedSegment;
        var currentIndex = currentSeg == null
            ? -1
            : Segments.IndexOf(currentSeg);

        if (currentIndex >= 0 && currentIndex < Segments.Count - 1)
        {
            Segments.ShiftItems([currentIndex], 1);
            HasUnsavedChanges = true;

            await OnSegmentsChanged();
            OnPropertyChanged(nameof(CanSelectedSegmentMoveUp));
            OnPropertyChanged(nameof(CanSelectedSegmentMoveDown));
        }
    }

    public async Task MoveSelectedSegmentUp()
    {
        var currentSeg = SelectedSegment;
        var currentIndex = currentSeg == null
            ? -1
            : Segments.IndexOf(currentSeg);

        // Index 0 and a missing selection (-1) both leave the order unchanged.
        if (currentIndex > 0)
        {
            Segments.ShiftItems([currentIndex], -1);
            HasUnsavedChanges = true;
            await OnSegmentsChanged();
            OnPropertyChanged(nameof(CanSelectedSegmentMoveUp));
            OnPropertyChanged(nameof(CanSelectedSegmentMoveDown));
        }
    }

    /// <summary>
    /// Removes the selected segment and unsyncs its lines, then selects the segment that took its
    /// place, the new last one when it was last, or null when the list is now empty. For example,
    /// removing index 1 of three segments selects the former third.
    /// </summary>
    public async Task RemoveSelectedSegment()
    {
        var sel = SelectedSegment;
        var index = sel == null ? -1 : Segments.IndexOf(sel);

        if (index >= 0 && sel != null)
        {
            Segments.RemoveAll(sel);

            // The removed video's lines lose their times, which no video left holds; otherwise
            // they would keep its id, which the renumbering gives to the next video.
            foreach (var line in TranscriptLines.ReadOnly.Where(l => l.IsSynced && l.SyncInfo.SegmentBarcodeId == sel.Item.Limit.SegmentBarcodeId))
                line.SyncInfo = TranscriptLineSyncInfo.Unsynced(true);

            sel = Segments.Skip(index).FirstOrDefault()
                ?? Segments.LastOrDefault();

            HasUnsavedChanges = true;
            await OnSegmentsChanged();
            // Renumbering runs before the new selection loads its media.
            await SetSelectedSegment(sel);
        }
    }

    /// <summary>
    /// Lets the user pick media files for the selected deposition and adds one new segment per file
    /// at the end of Segments. Files outside the case's synced-videos folder are listed for
    /// confirmation and given a free target name there, recorded as CopyFromPath on the segment;
    /// files already inside keep their place.
    /// </summary>
    public async Task AddSegment()
    {
        var mediaFolder = CaseContext.CasePaths.GetAbsoluteFolderPath(
            CaseFolder.SynchedVideos);

        var initFolder = _previousBrowseFolder ?? mediaFolder;

        var audiovisual = AppSettings.MediaRegistration
            .AudiovisualFileExtensions.ToArray();

        var filter = new FileFilter("Audiovisual Files",
                audiovisual);

        var depo = SelectedDeposition;

        if (depo is null) return;

        var openFilesResult = await NavigationService.ShowOpenFileDialog(filter,
            initFolder, "Add Media for Transcript '" + depo.Id + "'");

        if (!openFilesResult.Result)
            return;

        var paths = openFilesResult.Paths;

        // Remembers the folder of the first picked file for the next browse.
        _previousBrowseFolder = Path.GetDirectoryName(paths[0]);

        var filesNotInCaseFolder = new List<string>();

        foreach (var path in paths)
        {
            if (!ViewModelContext.FileManager.TryGetRelativePath(
                mediaFolder, path, out var _))
            {
                filesNotInCaseFolder.Add(path);
            }
        }

        if (filesNotInCaseFolder.Count > 0)
        {
            var names = filesNotInCaseFolder
                .Select(c => Path.GetFileName(c))
                .OrderBy(c => c)
                .ToArray();

            var dialog = NavigationService.CreateMessageDialog();

            var message = "The following media files will be copied into the case folder:"
                + Str.Nl2 + names.Join(Str.Nl, 5)
                + Str.Nl2 + "Do you want to continue adding these media files?";

            dialog.Icon = MessageBoxIcon.Information;
            dialog.ButtonOrder = MessageBoxButtonOrder.RightToLeft;
            dialog.Configure(message,
                title: "Add Media", yesCaption: "Continue",
                noCaption: "Cancel");

            if (await dialog.ShowDialog() != DialogResult.Yes)
                return;
        }

        var segments = new List<ITranscriptSegmentViewModel>();
        var importedPaths = new List<string>();

        foreach (var origPath in paths)
        {
            var path = origPath;
            var fileName = Path.GetFileName(path);

            string? copyFromPath = null;

            if (OblaRoContext.FileManager.TryGetRelativePath(mediaFolder, path,
                out var relativePath))
            {
                // Not a new file, there's no copyFromPath
                relativePath = Path.GetDirectoryName(relativePath);

                importedPaths.Add(path);
            }
            else
            {
                // Copy this file into the media folder.
                copyFromPath = path;

                path = Path.Combine(mediaFolder, fileName);

                // Paths already chosen in this batch count as taken, so two picked files with the
                // same name get different targets.
                path = OblaRoContext.FileManager.GetFirstAvailableFilePath(
                    path, importedPaths.AsReadOnlyArray());

                fileName = Path.GetFileName(path);

                importedPaths.Add(path);
            }

            // The new segment takes the deposition's admission date and a limit from CreateLimit;
            // OnSegmentsChanged then gives it an id and times after those of the existing
            // segments.
            var seg = depo.CreateChild();

            seg.AdmittedOn = depo.AdmittedOn;
            seg.Filename = fileName;
            seg.RelativePath = relativePath;
            seg.Limit = seg.CreateLimit();

            var item = _segmentFactory(seg, CaseContext);

            item.CopyFromPath = copyFromPath;

            segments.Add(item);
        }

        Segments.AddRange(segments.AsReadOnlyArray());

        await OnSegmentsChanged();

        // If segment isn't synced,
        // Make sure the preview window
        //		isn't pointing to the last synced item.
        var selectedLine = SelectedTranscriptLines.FirstOrDefault();
        var segment = GetSegment(selectedLine?.SyncInfo.SegmentBarcodeId ?? -1);

        // A new segment is selected only when none is selected and the selected line's segment is
        // not synced; with no selected line the first transcript line is then selected as well.
        if (SelectedSegment == null)
        {
            if (segment?.Item?.IsTranscriptSynced() != true)
            {
                await SetSelectedSegment(segments.FirstOrDefault());

                if (selectedLine == null)
                {
                    // If no line is selected, select the first one.
                    SelectedTranscriptLines.SetItems(TranscriptLines[0]);
                }
            }
        }

        HasUnsavedChanges = true;

        // Media preparation runs in the background for every segment, not only the new ones.
        _ = PrepareSegments(Segments.ReadOnly)
            .HandleFaulted();
    }

    /// <summary>
    /// Prepares each segment's media on a thread-pool task while LoadCount keeps IsLoading true.
    /// Segments removed from Segments meanwhile are skipped, and a failing segment is passed over
    /// silently so the rest continue. When the selected segment finishes, its preview is reloaded;
    /// at the end OnSegmentsChanged renumbers and revalidates.
    /// </summary>
    protected Task PrepareSegments(
        IReadOnlyArray<ITranscriptSegmentViewModel> segments)
    {
        return Task.Run(async () =>
        {
            try
            {
                var loadCount = LoadCount++;

                foreach (var segment in segments)
                {
                    try
                    {
                        if (Segments.Contains(segment))
                        {
                            await segment.PrepareSegment();

                            if (SelectedSegment?.IsEquivalent(segment) == true)
                            {
                                OnSelectedSegmentChanged()
                                    .HandleFaulted();
                            }
                        }
                    }
                    catch { }
                }

                await OnSegmentsChanged();
            }
            finally
            {
                // The finally lowers the count even when OnSegmentsChanged throws.
                LoadCount--;
            }
        });
    }

    /// <summary>
    /// Replaces SyncProblems with the toolkit's validation of all lines against all segments; when
    /// either list is empty nothing runs and the previous problems stay. The sidebar opens only
    /// when the new count is larger: going from 2 to 3 problems opens it, from 3 to 1 does not.
    /// </summary>
    public async Task ValidateSync()
    {
        var lines = TranscriptLines.ReadOnly;
        var segments = Segments.ReadOnly;

        if (lines.Count == 0 || segments.Count == 0) return;

        try
        {
            // LoadCount keeps IsBusy true during the check, and the finally releases it.
            var loadCount = LoadCount++;

            var results = await TranscriptToolkit.ValidateSync(lines, segments);

            // Open the sidebar if we got more results than last time.
            if (results.Count > SyncProblems.Count)
            {
                IsSyncProblemsOpen = true;
            }

            SyncProblems.SetItems(results.AsReadOnlyArray());
        }
        finally
        {
            LoadCount--;
        }
    }

    /// <summary>
    /// Lays segments out back to back in list order and renumbers them 1, 2, 3, so each segment's
    /// StartTime is the sum of the durations before it; lines then move to their segment's new id
    /// through the old-to-new map. For example, after swapping segments with ids 1 (10 s) and 2 (20
    /// s), the former 2 gets id 1 over 0 to 20 s, the former 1 gets id 2 over 20 to 30 s, and their
    /// lines swap ids too. Finally the line selection is cleared if the selected segment is gone,
    /// and sync is revalidated.
    /// </summary>
    protected async Task OnSegmentsChanged()
    {
        var seconds = 0;
        var start = TimeSpan.Zero;
        var segments = Segments.ReadOnly;
        var transcript = SelectedDeposition?.Transcript;

        // Renumbering needs a transcript; without one only the selection, flags and validation
        // run.
        if (segments.Count > 0 && transcript != null)
        {
            // Each line follows its segment to the segment's new id.
            var newIds = new Dictionary<int, int>();
            foreach (var segmentVM in segments)
            {
                var segment = segmentVM.Item;

                seconds++;
                var dur = segment.Limit.Duration;

                // Segments without a positive id are renumbered but have no lines to remap.
                if (segment.Limit.SegmentBarcodeId > 0)
                    newIds[segment.Limit.SegmentBarcodeId] = seconds;
                segment.Limit.SegmentBarcodeId = seconds;
                segment.Limit.StartTime = start;
                segment.Limit.StopTime = start + dur;
                start = segment.Limit.StopTime;
            }

            foreach (var line in TranscriptLines.ReadOnly)
            {
                // Lines whose id is not in the map, including unsynced ones, keep their id.
                if (newIds.TryGetValue(line.SyncInfo.SegmentBarcodeId, out var id))
                    line.SyncInfo = line.SyncInfo.WithSegment(id, null);
            }
        }

        var selSegment = SelectedSegment;

        if (selSegment is null || !Segments.Contains(selSegment))
        {
            SelectedTranscriptLines.Clear();
        }

        OnPropertyChanged(nameof(HasAnySegments));
        OnPropertyChanged(nameof(CanSave));

        await ValidateSync();
        await AutoSyncModel.Refresh();
    }

    /// <summary>
    /// Shows the selected segment's media in the preview after a 100 ms delay, or blanks the
    /// preview and clears HasLoadedMedia when there is no segment or its media file can't be found.
    /// With the Obsidian feature the segment is composed into ContentHost and rendering starts;
    /// otherwise the canvas content shows it.
    /// </summary>
    public async Task OnSelectedSegmentChanged()
    {
        await Task.Delay(100);

        var segment = SelectedSegment?.Item;

        if (segment is null || !segment.TryFindExistingMediaPath(out _))
        {
            HasLoadedMedia = false;

            if (Globals.HasFeature_Obsidian)
            {
                ContentHost.Detach();
            }
            else
            {
                await Content.ShowBlankCanvas();
            }

            return;
        }

        if (Globals.HasFeature_Obsidian)
        {
            var records = new MediaRecordSet(segment, segment, segment);
            var comp = ContentHost.Composer.Compose([records]);
            ContentHost.Attach(comp);

            ContentHost.StartRenderLoop();
        }
        else
        {
            await Content.ShowMedia(segment);
        }

        HasLoadedMedia = true;
    }

    /// <summary>
    /// Does nothing when the segment is unchanged, so media reloads only on an actual switch;
    /// otherwise it raises the dependent flags and awaits the media change.
    /// </summary>
    public async Task SetSelectedSegment(
        ITranscriptSegmentViewModel? selected)
    {
        if (!Notifier.SetProperty(ref _selectedSegment, selected,
                out _)) return;

        OnPropertyChanged(nameof(HasSelectedSegment));
        OnPropertyChanged(nameof(CanSelectedSegmentMoveUp));
        OnPropertyChanged(nameof(CanSelectedSegmentMoveDown));

        OnPropertyChanged(nameof(SelectedSegment));

        await OnSelectedSegmentChanged();
    }

    public void SetTranscriptMiddleLine(ITranscriptLineViewModel line)
    {
        var lines = TranscriptLines;

        var topIndex = TranscriptTopLine?.LineIndex ?? 0;
        var bottomIndex = TranscriptBottomLine?.LineIndex ?? 0;
        var centerIndex = line.LineIndex
            - ((bottomIndex - topIndex + 1) / 2);

        if (centerIndex >= 0 && centerIndex < lines.Count)
        {
            TranscriptTopLine = lines[centerIndex];
        }
    }

    /// <summary>
    /// Takes the default font size from a fresh DesignationSettings with defaults applied and
    /// writes it to the app settings.
    /// </summary>
    public void ResetTextSize()
    {
		var newSettings = new DesignationSettings();
		newSettings.SetDefaults();

		AppSettings.Designations.TranscriptTextStyle
			.Format.FontSize = newSettings.TranscriptTextStyle.Format.FontSize;
    }

    /// <summary>
    /// A null line clears the selection; with bringIntoView the line is also asked to show itself
    /// and the view recenters on it.
    /// </summary>
    public void SelectLine(ITranscriptLineViewModel? line,
        bool bringIntoView = false)
    {
        if (line is null)
        {
            SelectedTranscriptLines.Clear();
            return;
        }

        SelectedTranscriptLines.SetItems(line);

        if (bringIntoView)
        {
            line.BringIntoView();
            SetTranscriptMiddleLine(line);
        }
    }

    public void SelectPreviousTranscriptLine()
    {
        // With no selection the null index becomes -1 and nothing happens; at the start of the
        // transcript the index is out of range and the selection stays.
        var index = SelectedTranscriptLines.FirstOrDefault()?.LineIndex - 1 ?? -1;

        var lines = TranscriptLines.ReadOnly;

        if (index >= 0 && index < lines.Count)
            SelectLine(lines[index]);
    }

    public void SelectNextTranscriptLine()
    {
        // At the last line the index passes the end of the list, so the selection stays.
        var index = SelectedTranscriptLines.FirstOrDefault()?.LineIndex + 1 ?? -1;

        var lines = TranscriptLines.ReadOnly;

        if (index >= 0 && index < lines.Count)
            SelectLine(lines[index]);
    }

    /// <summary>
    /// Moves to the smallest configured size above the current one, and stays at the largest. For
    /// example, sizes 10, 12 and 14 with 13 current go to 14.
    /// </summary>
    public void ZoomIn()
    {
        var fontSizes = OblaRoContext.AppSettings.Designations
            .TranscriptTextSizes.OrderBy(t => t).ToReadOnly();

        var currentSize = OblaRoContext.AppSettings.Designations
            .TranscriptTextStyle.Format.FontSize;

        foreach (var size in fontSizes)
        {
            if (size > currentSize)
            {
                OblaRoContext.AppSettings.Designations
                    .TranscriptTextStyle.Format.FontSize = size;
                break;
            }
        }

        RefreshZoom();
    }
    
    /// <summary>
    /// Mirror of ZoomIn: moves to the largest configured size below the current one, so with sizes
    /// 10, 12 and 14 a current 13 goes to 12.
    /// </summary>
    public void ZoomOut()
    {
        var fontSizes = OblaRoContext.AppSettings.Designations
            .TranscriptTextSizes.OrderByDescending(t => t).ToReadOnly();

        var currentSize = OblaRoContext.AppSettings.Designations
            .TranscriptTextStyle.Format.FontSize;

        foreach (var size in fontSizes)
        {
            if (size < currentSize)
            {
                OblaRoContext.AppSettings.Designations
                    .TranscriptTextStyle.Format.FontSize = size;
                break;
            }
        }

        RefreshZoom();
    }

    /// <summary>
    /// Page and search commands are passed straight to Transcript.
    /// </summary>
    public void GoToSelectedPage()
    {
        Transcript.GoToSelectedPage();
    }

    public void ClearSearch()
    {
        Transcript.ClearSearch();
    }

    public void FindAll()
    {
        Transcript.FindAll();
    }

    public void FindNext()
    {
        Transcript.FindNext();
    }

    public void FindPrevious()
    {
        Transcript.FindPrevious();
    }

    public void Find()
    {
        Transcript.Find();
    }
}
