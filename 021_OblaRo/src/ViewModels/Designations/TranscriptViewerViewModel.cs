/*
 * Shows the transcript lines of one active deposition, paints them with the segments, designations
 * and links of the selected script, and turns selected lines into edits made through the
 * transcript toolkit. Selection properties form two chains: deposition to segment to designation
 * to link, and script to scene to designation. Each setter pulls its neighbours into line. Edit
 * commands read the selection through a TryGetSelection overload, hold the case, write through a
 * read-write repository, commit, then reselect the result. RefreshHighlightedLines gathers data
 * off the UI thread and applies it on the main thread, dropping superseded passes; ReloadAll
 * rebuilds everything when the case or toolkit lists change.
 */
using System.Runtime.InteropServices;
using System.Text;
using OblaRo.Utils;
using Humanizer;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Registered as a singleton behind ITranscriptViewerViewModel, so one instance keeps its
/// selection, loaded lines and subscriptions across show and hide cycles; per-display wiring
/// happens in OnViewAppeared and OnViewDisappeared rather than here.
/// </summary>
[ServiceRegistration(
    CreationPolicy.Singleton,
    As = [typeof(ITranscriptViewerViewModel)])]
public class TranscriptViewerViewModel
    : DockableViewModelBase
    , ITranscriptViewerViewModel
{
    /// <summary>
    /// Builds the add-link dialog. AddLinkAtSelection calls it with the selected designation, the
    /// single selected transcript line and the held case context.
    /// </summary>
    private readonly Func<Designation, TranscriptLine, ICaseContext, IAddLinkViewModel> _addLinkModelFactory;
    /// <summary>
    /// Guarded by SyncLock. It is set while ReloadAllCore runs, so a second reload that starts
    /// meanwhile returns at once instead of clearing content under the first.
    /// </summary>
    private bool _isReloadingAll;
    /// <summary>
    /// Guarded by SyncLock. It is set while LoadSelectedRecord resolves a selection, and
    /// RefreshHighlightedLines returns early while it is set, so cascaded property changes during
    /// resolution don't start their own refreshes.
    /// </summary>
    private bool _isUpdatingSelection;
    private bool _isPinned;
    private RecordOption<Highlighter>? _activeHighlighter;
    private RecordOption<Deposition>? _activeDeposition;
    private Deposition _selectedDeposition;
    private DepositionSegment _selectedDepositionSegment;
    private Designation _selectedDesignation;
    private Link _selectedLink;
    private IScriptRecord _selectedScript;
    private ISceneRecord _selectedScene;
    private bool _canZoomIn;
    private bool _canZoomOut;
    private bool _canPublishSelectionAsVideo;
    private bool _canPreviewSelection;
    private bool _hasSelectedLines;
    private bool _hasContiguousSelectedLines;
    private bool _hasContiguousSelectedLinesInSelectedScene;
    private bool _hasPartialContiguousSelectedLinesInSelectedScene;
    private bool _hasSelectedRangeEndInSelectedSceneBeforeLimitStop;
    private bool _hasSelectedRangeBeginInSelectedSceneAfterLimitStart;
    /// <summary>
    /// Time of the last edit command. A refresh landing within one second of it leaves the top line
    /// where it is, so the view doesn't jump after an insert, split or add. LoadSelectedRecord
    /// resets it to DateTime.MinValue.
    /// </summary>
    private DateTime _lastOperationTime;
    /// <summary>
    /// Key of the designation produced by the last edit. OnSelectedDesignationChanged refreshes
    /// only when the newly selected designation matches it, and RefreshHighlightedLines skips
    /// scrolling for it; RecordKey.Empty means no pending edit.
    /// </summary>
    private RecordKey _lastRecordKey;
    private IReadOnlyArray<RecordOption<Deposition>> _depositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
    private IReadOnlyArray<RecordOption<Highlighter>> _highlighters = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
    /// <summary>
    /// Each RefreshHighlightedLines call begins a pass here, checks IsSuperseded before and during
    /// the main-thread apply, and ends the pass in a finally block; TakeScroll decides whether the
    /// finished pass may move the top line.
    /// </summary>
    private readonly LatestRefreshGate _highlightRefresh = new();
    private string _sourceLabel = string.Empty;

    public TranscriptViewerViewModel(
        Func<Designation, TranscriptLine, ICaseContext, IAddLinkViewModel> addLinkModelFactory,
        ITranscriptToolkit transcriptToolkit,
        ITranscriptViewModel transcript,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _addLinkModelFactory = addLinkModelFactory;
        DisplayName = "Transcript Viewer";
        TranscriptToolkit = transcriptToolkit;
        Transcript = transcript;
        // Copies the first item of the selection list into the transcript's SelectedLine. That
        // item is in the order lines were added, not page order. This handler stays attached for
        // the object's whole life, unlike the one OnViewAppeared adds.
        this.SetViewSynchronizationEnabled(SelectedTranscriptLines);
        SelectedTranscriptLines.ItemsChanged += (_, _) => { Transcript.SelectedLine = SelectedTranscriptLines.FirstOrDefault(); };
        // Record selections made elsewhere in the app arrive through this message and are resolved
        // by LoadSelectedRecord.
        ViewModelContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordSelectionChanged);
    }

    public ObservableList<ITranscriptLineViewModel> SelectedTranscriptLines { get; }
        = [];

    #region Collections to Design Time

    /// <summary>
    /// Set by RefreshHighlightedLines to the selected script's scenes on every applied pass, and to
    /// an empty array when the transcript has no lines.
    /// </summary>
    protected IReadOnlyArray<ISceneRecord> HighlightedScenes
    {
        get => _highlightedScenes;
        set => Notifier.SetProperty(ref _highlightedScenes, value);
    }
    private IReadOnlyArray<ISceneRecord> _highlightedScenes = ReadOnlyArray<ISceneRecord>.Empty;

    public ITranscriptToolkit TranscriptToolkit { get; set; }

    public IReadOnlyArray<RecordOption<Deposition>> Depositions
    {
        get => _depositions;
        set => Notifier.SetProperty(ref _depositions, value);
    }

    public IReadOnlyArray<RecordOption<Highlighter>> Highlighters
    {
        get => _highlighters;
        set => Notifier.SetProperty(ref _highlighters, value);
    }
    #endregion

    #region Properties

    public ITranscriptViewModel Transcript { get; }
    public ObservableList<ITranscriptLineViewModel> TranscriptLines => Transcript.Lines;
    /// <summary>
    /// The explicit interface member exposes the same lines as a read-only view, so interface
    /// consumers can't change the list.
    /// </summary>
    IReadOnlyArray<ITranscriptLineViewModel> ITranscriptViewerViewModel.TranscriptLines => TranscriptLines.ReadOnly;
    public TranscriptToolbarSettings ToolbarSettings => AppSettings.Designations.TranscriptToolbarSettings;

    public RecordOption<Deposition>? ActiveDeposition
    {
        get => _activeDeposition;
        set
        {
            // An unchanged value stops here; returning false on equal values is also what ends the
            // mutual calls between this setter and SelectedDeposition.
            if (!Notifier.SetProperty(ref _activeDeposition, value, out var oldValue)) return;
            if (oldValue?.Value is not null)
            {
                // The old deposition's Changed handler is removed before the change is processed,
                // so edits to a deposition that is no longer shown don't force reloads.
                UnbindDeposition(oldValue.Value);
            }
            // OnActiveDepositionChanged runs synchronously up to its first await. So SourceLabel,
            // CanPublishSelectionAsVideo and SelectedDeposition are already updated when this
            // setter returns, while the highlight refresh continues in the background with faults
            // routed to HandleFaulted.
            OnActiveDepositionChanged().HandleFaulted();
            if (value?.Value is not null)
            {
                BindDeposition(value.Value);
            }
            OnPropertyChanged(nameof(HasActiveDeposition));
            OnPropertyChanged(nameof(ActiveDeposition));
        }
    }
    public RecordOption<Highlighter>? ActiveHighlighter
    {
        get => _activeHighlighter;
        set
        {
            if (!Notifier.SetProperty(ref _activeHighlighter, value, out var oldValue)) return;
            OnPropertyChanged(nameof(ActiveHighlighter));
            // Both the new and the old option raise IsSelected. Each option's IsSelected predicate
            // compares its Id with ActiveHighlighter (see RebuildHighlighterOptions), so both
            // marks have to refresh.
            value?.RaiseIsSelectedPropertyChanged();
            oldValue?.RaiseIsSelectedPropertyChanged();
        }
    }

    public Deposition SelectedDeposition
    {
        get => _selectedDeposition;
        set
        {
            if (!Notifier.SetProperty(ref _selectedDeposition, value, out _)) return;
            // Unless pinned, selecting a deposition also makes it the displayed one;
            // SetActiveDeposition returns at once when its AutoId already matches the active one.
            if (value is not null && !IsPinned)
            {
                SetActiveDeposition(value);
            }
            // A segment belonging to another deposition is cleared, and so is any segment when the
            // new value is null.
            if (!(value?.IsEquivalent(SelectedDepositionSegment?.Parent) ?? false))
            {
                SelectedDepositionSegment = null;
            }
            OnPropertyChanged(nameof(SelectedDeposition));
        }
    }

    public DepositionSegment SelectedDepositionSegment
    {
        get => _selectedDepositionSegment;
        set
        {
            if (!Notifier.SetProperty(ref _selectedDepositionSegment, value, out _)) return;
            // A designation outside the new segment is dropped, and a non-null segment pushes its
            // parent up as the selected deposition, continuing the upward cascade.
            if (!(value?.IsEquivalent(SelectedDesignation?.Parent) ?? false))
            {
                SelectedDesignation = null;
            }
            if (value is not null)
            {
                SelectedDeposition = value.Parent;
            }
            OnPropertyChanged(nameof(SelectedDepositionSegment));
        }
    }

    public Designation SelectedDesignation
    {
        get => _selectedDesignation;
        set
        {
            // The old designation's events are unbound before any cascade runs, so a deselected
            // designation can no longer trigger refreshes.
            if (!Notifier.SetProperty(ref _selectedDesignation, value, out var oldValue)) return;
            if (oldValue is not null)
            {
                UnbindDesignation(oldValue);
            }
            if (!(value?.IsEquivalent(SelectedLink?.Parent) ?? false))
            {
                SelectedLink = null;
            }
            if (value is not null)
            {
                // Setting the parent segment here walks the chain up to SelectedDeposition before
                // OnSelectedDesignationChanged clears the selected lines and possibly refreshes.
                SelectedDepositionSegment = value.Parent;
            }
            OnSelectedDesignationChanged().HandleFaulted();
            if (value is not null)
            {
                // The new designation is bound last, after the cascade and the change handler have
                // started.
                BindDesignation(value);
            }
            OnPropertyChanged(nameof(SelectedDesignation));
        }
    }

    public Link SelectedLink
    {
        get => _selectedLink;
        set
        {
            // Example: setting a link L sets SelectedDesignation to L.Parent, which sets the
            // segment to that designation's parent and the deposition to the segment's parent.
            // Each child check then finds its current value still equivalent, and SetProperty
            // returning false on unchanged values ends the recursion.
            if (!Notifier.SetProperty(ref _selectedLink, value, out _)) return;
            if (value is not null)
            {
                SelectedDesignation = value.Parent;
            }
            OnPropertyChanged(nameof(SelectedLink));
        }
    }

    public IScriptRecord SelectedScript
    {
        get => _selectedScript;
        set
        {
            if (!Notifier.SetProperty(ref _selectedScript, value, out _)) return;
            // Clears the scene when it belongs to another script, or when the script is set to
            // null.
            if (!(value?.IsEquivalent(SelectedScene?.Parent) ?? false))
            {
                SelectedScene = null;
            }
            OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScript));
            OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
            OnPropertyChanged(nameof(SelectedScript));
        }
    }

    public ISceneRecord SelectedScene
    {
        get => _selectedScene;
        set
        {
            if (!Notifier.SetProperty(ref _selectedScene, value, out _)) return;
            if (value is not null)
            {
                SelectedScript = value.Parent;
                // A scene whose attachment isn't a Designation leaves SelectedDesignation null, so
                // designation-based commands still fail their TryGetSelection check for such a
                // scene.
                SelectedDesignation = value.Attachment as Designation;
            }
            else
            {
                SelectedDesignation = null;
            }
            // These flags aren't all backed by fields that change here, so the scene change must
            // be announced for each of them explicitly.
            OnPropertyChanged(nameof(HasContiguousSelectedLinesInSelectedScene));
            OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScene));
            OnPropertyChanged(nameof(HasSingleSelectedLineInSelectedScene));
            OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStart));
            OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStop));
            OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
            OnPropertyChanged(nameof(SelectedScene));
        }
    }

    /// <summary>
    /// When true, selecting another deposition doesn't switch the displayed transcript,
    /// LoadSelectedRecord keeps the active deposition, and GetPreferredTopLine keeps the current
    /// top line when the designation is elsewhere.
    /// </summary>
    public bool IsPinned
    {
        get => _isPinned;
        set => Notifier.SetProperty(ref _isPinned, value);
    }

    #endregion

    #region Display properties

    public string SourceLabel
    {
        get => _sourceLabel;
        set => Notifier.SetProperty(ref _sourceLabel, value);
    }

    public bool HasActiveDeposition => ActiveDeposition?.Value is not null;
    public bool HasSelectedLines
    {
        get => _hasSelectedLines;
        set
        {
            // HasSelectedLines feeds the two composite flags below, so their change notices are
            // raised only when this value actually changes.
            if (!Notifier.SetProperty(ref _hasSelectedLines, value)) return;
            OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
            OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
            OnPropertyChanged(nameof(HasSelectedLines));
        }
    }
    /// <summary>
    /// Every composite flag that follows ANDs in this check, so a read-only designation forces them
    /// all to false.
    /// </summary>
    public bool IsReadOnlyDesignation => SelectedDesignation?.Attributes?.IsReadOnly is true;
    public bool HasContiguousSelectedLines
    {
        get => _hasContiguousSelectedLines;
        set => Notifier.SetProperty(ref _hasContiguousSelectedLines, value);
    }

    public bool HasContiguousSelectedLinesInSelectedScene
    {
        get => _hasContiguousSelectedLinesInSelectedScene;
        set => Notifier.SetProperty(ref _hasContiguousSelectedLinesInSelectedScene, value);
    }
    public bool HasPartialContiguousSelectedLinesInSelectedScene
    {
        get => _hasPartialContiguousSelectedLinesInSelectedScene;
        set => Notifier.SetProperty(ref _hasPartialContiguousSelectedLinesInSelectedScene, value);
    }
    public bool HasPartialContiguousSelectedLinesInSelectedSceneAndNotReadOnly => HasPartialContiguousSelectedLinesInSelectedScene && IsReadOnlyDesignation is false;
    public bool HasContiguousSelectedLinesAndSelectedScript => HasContiguousSelectedLines && SelectedScript is not null && IsReadOnlyDesignation is false;
    public bool HasContiguousSelectedLinesAndSelectedScene => HasContiguousSelectedLines && SelectedScene is not null && IsReadOnlyDesignation is false;
    public bool HasSelectedLinesAndSelectedScript => HasSelectedLines && SelectedScript is not null && IsReadOnlyDesignation is false;
    public bool HasSelectedLinesAndSelectedScene => HasSelectedLines && SelectedScene is not null && IsReadOnlyDesignation is false;
    /// <summary>
    /// Counts the live selection list rather than the sorted copy. It has no backing field, so
    /// OnSelectedLinesChanged and the SelectedScene setter raise its change notice.
    /// </summary>
    public bool HasSingleSelectedLineInSelectedScene => SelectedTranscriptLines.Count == 1 && HasContiguousSelectedLinesInSelectedScene && IsReadOnlyDesignation is false;
    public bool HasSelectedRangeEndInSelectedSceneBeforeLimitStop
    {
        get => _hasSelectedRangeEndInSelectedSceneBeforeLimitStop;
        set => Notifier.SetProperty(ref _hasSelectedRangeEndInSelectedSceneBeforeLimitStop, value);
    }
    public bool HasSelectedRangeEndInSelectedSceneBeforeLimitStopAndNotReadOnly => HasSelectedRangeEndInSelectedSceneBeforeLimitStop && IsReadOnlyDesignation is false;
    public bool HasSelectedRangeBeginInSelectedSceneAfterLimitStart
    {
        get => _hasSelectedRangeBeginInSelectedSceneAfterLimitStart;
        set => Notifier.SetProperty(ref _hasSelectedRangeBeginInSelectedSceneAfterLimitStart, value);
    }
    public bool HasSelectedRangeBeginInSelectedSceneAfterLimitStartAndNotReadOnly => HasSelectedRangeBeginInSelectedSceneAfterLimitStart && IsReadOnlyDesignation is false;

    /// <summary>
    /// Represents the first line of the transcript to appear at the top of the visual area.
    /// </summary>
    public ITranscriptLineViewModel TranscriptTopLine
    {
        get => Transcript.TranscriptTopLine;
        set => Transcript.TranscriptTopLine = value;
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
    public bool CanPublishSelectionAsVideo
    {
        get => _canPublishSelectionAsVideo;
        set => Notifier.SetProperty(ref _canPublishSelectionAsVideo, value);
    }
    public bool CanPreviewSelection {
        get => _canPreviewSelection;
        set => Notifier.SetProperty(ref _canPreviewSelection, value);
    }
    #endregion

    public void ResetTextSize()
    {
        // A throwaway settings object with defaults applied supplies only the default font size.
        // Other style values stay as they are, and CanZoomIn and CanZoomOut are not recomputed
        // here.
        DesignationSettings defaults = new();
        defaults.SetDefaults();
        AppSettings.Designations.TranscriptTextStyle.Format.FontSize = defaults.TranscriptTextStyle.Format.FontSize;
    }
    public void ZoomIn()
    {
        // Steps to the smallest configured size above the current one. Example: with sizes 10, 12,
        // 14 and 18 and a current size of 13, the loop stops at 14. At 18 nothing is larger, so
        // the size stays and RefreshZoom leaves CanZoomIn false.
        var sizes = AppSettings.Designations.TranscriptTextSizes.OrderBy(t => t).ToReadOnly();
        var currentSize = AppSettings.Designations.TranscriptTextStyle.Format.FontSize;
        foreach (var size in sizes)
        {
            if (size > currentSize)
            {
                AppSettings.Designations.TranscriptTextStyle.Format.FontSize = size;
                break;
            }
        }
        RefreshZoom();
    }
    public void ZoomOut()
    {
        // Mirror of ZoomIn. Sizes are sorted descending and the first one below the current size
        // wins: with a current size of 13, the new size is 12.
        var sizes = AppSettings.Designations.TranscriptTextSizes.OrderByDescending(t => t).ToReadOnly();
        var currentSize = AppSettings.Designations.TranscriptTextStyle.Format.FontSize;
        foreach (var size in sizes)
        {
            if (size < currentSize)
            {
                AppSettings.Designations.TranscriptTextStyle.Format.FontSize = size;
                break;
            }
        }
        RefreshZoom();
    }

    public void GoToSelectedPage() => Transcript.GoToSelectedPage();
    public void ClearSearch() => Transcript.ClearSearch();
    public void FindAll() => Transcript.FindAll();
    public void FindNext() => Transcript.FindNext();
    public void FindPrevious() => Transcript.FindPrevious();
    public void Find() => Transcript.Find();

    public void CopySelectedText(bool includePageLine)
    {
        if (!TryGetSelection(out var lines, out var deposition))
        {
            return;
        }

        // The copy spans from the smallest to the largest selected page-line and walks every
        // transcript line between them, so unselected lines inside a gapped selection are copied
        // too.
        var startingPageLine = lines.Min(s => s.Item.PageLine);
        var endingPageLine = lines.Max(s => s.Item.PageLine);
        var allLines = TranscriptLines.ReadOnly;
        var startingLineIndex = allLines.FindLineIndex(startingPageLine);
        var endingLineIndex = allLines.FindLineIndex(endingPageLine);
        // Taken from the selected lines only. When any of them is prefixed, each unprefixed
        // paragraph start gets a four-space hanging indent.
        var containsQuestions = lines.Any(s => s.Item.IsPrefixed);

        // If a bound can't be found among the loaded lines, the copy ends without touching the
        // clipboard.
        if (startingLineIndex < 0 || endingLineIndex < 0)
        {
            return;
        }

        StringBuilder sb = new();
        sb.AppendLine($"(Page {allLines[startingLineIndex].PageLine} to {allLines[endingLineIndex].PageLine})");
        // Starts at 0, so in page mode the first line always writes its page number first, unless
        // that page is 0.
        var printedPage = 0;

        for (var i = startingLineIndex; i <= endingLineIndex; i++)
        {
            var line = allLines[i];
            if (includePageLine is true)
            {
                // Include page number when the page changes.
                if (line.Item.Page != printedPage)
                {
                    printedPage = line.Item.Page;
                    sb.AppendLine($"{printedPage}");
                }

                // Page mode writes one row per transcript line, as the line number, a tab and the
                // prefixed text, with no joining into paragraphs.
                sb.AppendLine($"{line.Item.Line}\t{line.Item.PrefixedText}");
                continue;
            }

            var text = line.Item.PrefixedText.Trim();

            if (containsQuestions is true &&
                line.Item.IsPrefixed is false)
            {
                // Add hanging indent.
                text = "    " + text;
            }

            sb.Append(text);

            for (var j = i + 1; j <= endingLineIndex; j++)
            {
                var lookaheadLine = allLines[j];
                if (lookaheadLine.Item.IsPrefixed)
                {
                    // A prefixed line starts a new paragraph.
                    break;
                }

                sb.Append(" " + (lookaheadLine.Item.Text ?? string.Empty).Trim());
                i = j;
            }

            // Create linebreak.
            sb.AppendLine();
        }

        ViewModelContext.Clipboard.Set(sb.ToString());
        ViewModelContext.AppMessenger.Notify("Copied selection to the clipboard.");
    }


    public void CopyCitation()
    {
        if (!TryGetSelection(out var lines, out var deposition))
        {
            return;
        }

        var startingPageLine = lines.Min(s => s.Item.PageLine);
        var endingPageLine = lines.Max(s => s.Item.PageLine);
        var transcript = deposition.Transcript;
        var depositionDate = transcript.Date;
        string depositionDateText = string.Empty;
        if (depositionDate.HasValue)
        {
            // Month and day are written without zero padding. Without a date the text stays empty,
            // so the cite that follows begins with a space.
            depositionDateText = $"{depositionDate.Value.Year}-{depositionDate.Value.Month}-{depositionDate.Value.Day}";
        }
        // A missing Attributes object counts as a deposition, not a trial transcript.
        var isTrialTranscript = deposition.Attributes?.IsNonDepoTranscript ?? false;

        if (isTrialTranscript is true)
        {
            // Trial form is "Trial Tr. at first-last"; the deposition form below is "name Dep. Tr.
            // first-last". Both use the smallest and largest selected page-lines as bounds.
            depositionDateText += $" Trial Tr. at {startingPageLine}-{endingPageLine}";
        }
        else
        {
            var deponentName = TranscriptToolkit.GetFirstInitialLastName(transcript.Deponent, true);
            depositionDateText += $" {deponentName} Dep. Tr. {startingPageLine}-{endingPageLine}";
        }

        ViewModelContext.Clipboard.Set(depositionDateText);
        ViewModelContext.AppMessenger.Notify("Copied cite to clipboard.");
    }

    public async Task PublishSelectionAsVideo()
    {
        if (!TryGetSelection(out var lines, out var deposition))
        {
            return;
        }
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }
        using (caseContext)
        {
            // Segments are loaded into a clone of the deposition. The first segment covering the
            // selected items decides which media file must exist and, for a single line, how far
            // the selection is widened.
            var depoClone = deposition.Clone(true);
            DepositionSegment? segment;
            using (var repo = await caseContext.Repository.OpenRead())
            {
                await depoClone.LoadChildren(repo);
                segment = await TranscriptToolkit.GetFirstSegment(depoClone, lines.ToItems(), repo);
            }

            // No segment covers the selection, so the command only logs an error.
            if (segment is null)
            {
                Log.Error("The selection can't be published.");
                return;
            }

            if (segment.TryFindExistingMediaPath(out _) is false)
            {
                var depoLabel = segment.Filename ?? $"{depoClone.Id} (Segment #{segment.Limit.SegmentBarcodeId})";
                var message = $"The selection can't be published because the media file couldn't be found.{Str.Nl2}{depoLabel}";

                var config = NavigationService.CreateMessageDialog();
                config.Message = $"{message}{Str.Nl2}Do you want to locate the missing file?";
                config.Title = "Publish Selection";
                config.Icon = MessageBoxIcon.Warning;
                config.ButtonOrder = MessageBoxButtonOrder.NoYesCancel;
                config.NoCaption = "Cancel";
                config.IsNoOptionVisible = true;
                config.YesOkCaption = "Choose Media...";

                // With the NoYesCancel order and the No button captioned Cancel, any answer other
                // than Yes returns without publishing.
                if (await config.ShowDialog() != DialogResult.Yes)
                {
                    return;
                }

                var remapResult = await Commands.RemapMediaFiles.Execute(
                    new RecordCommandParameter
                    {
                        Records = depoClone.AsReadOnlyArrayOf()
                    });

                if (remapResult.IsCompleted is false)
                {
                    return;
                }

                Log.Error(message);
                return;
            }

            if (lines.Count == 1)
            {
                // Expand a single selected line to the following lines of the same segment.
                IReadOnlyArray<ITranscriptLineViewModel> allLines = TranscriptLines.ReadOnly;
                // A single selected line is widened to itself and every later transcript line in
                // the same segment. Skip treats LineIndex as the line's position in
                // TranscriptLines. Example: a line at index 120 in a segment ending at index 180
                // yields 61 lines.
                lines = allLines.Skip(lines[0].LineIndex).Where(l => l.Segment.IsEquivalent(segment)).ToReadOnly();
            }

            await TranscriptToolkit.PublishImpeachment(depoClone, lines);
        }
    }

    public async Task PreviewSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition))
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Each distinct VideoId among the selected lines is matched to the segment with the
            // same SegmentBarcodeId, and the file names of segments without an existing media path
            // are collected.
            var ids = lines.Select(l => l.Item.VideoId).Distinct().ToArray();
            var depoClone = deposition.Clone(true);
            IReadOnlyArray<DepositionSegment> depoSegments;
            using (var repo = await caseContext.Repository.OpenRead())
            {
                depoSegments = await depoClone.GetChildren(repo);
            }

            List<string>? missingMediaFiles = null;

            foreach (var id in ids)
            {
                var depoSegment = depoSegments.FirstOrDefault(c => c.Limit.SegmentBarcodeId == id);
                if (depoSegment.TryFindExistingMediaPath(out _) is false)
                {
                    missingMediaFiles ??= [];
                    missingMediaFiles.Add(depoSegment.Filename!);
                }
            }

            // The list pattern matches a list with at least one entry; the list stays null when
            // every file was found.
            if (missingMediaFiles is [_, ..])
            {
                // Humanizer's ToQuantity gives "1 file" or "3 files", and that text is reused in
                // both the message and the question.
                var mediaImgLabel = "file".ToQuantity(missingMediaFiles.Count);
                var message = $"The selection can't be previewed because the following media {mediaImgLabel} couldn't be found:" +
                    $"{Str.Nl2}{missingMediaFiles.Join(Str.Nl)}";

                var config = NavigationService.CreateMessageDialog();
                config.Message = $"{message}{Str.Nl2}Do you want to locate the missing {mediaImgLabel}?";
                config.Title = "Preview Selection";
                config.Icon = MessageBoxIcon.Warning;
                config.ButtonOrder = MessageBoxButtonOrder.NoYesCancel;
                config.NoCaption = "Cancel";
                config.IsNoOptionVisible = true;
                config.YesOkCaption = "Choose Media...";

                if (await config.ShowDialog() != DialogResult.Yes)
                {
                    return;
                }

                // The remap is offered for every segment of the deposition, not only the missing
                // ones; once it completes, the preview goes ahead with the same lines.
                var remapResult = await Commands.RemapMediaFiles.Execute(
                    new RecordCommandParameter
                    {
                        Records = depoSegments
                    });

                if (remapResult.IsCompleted is false)
                {
                    return;
                }
            }

            await TranscriptToolkit.PreviewDesignation(depoClone, lines);
        }
    }

    public async Task InsertSelectionAbove()
    {
        if (!TryGetSelection(out var lines, out var deposition, out var designation, out var scene))
        {
            return;
        }

        var presentation = scene.Parent;
        // Example: for a scene at index 2, the new scenes start at index 2 here, pushing the
        // selected scene down; InsertSelectionBelow inserts at index 3 instead.
        var index = presentation.Children.IndexOf(scene);
        if (index < 0)
        {
            return;
        }

        // Stamped before the write, so the refresh caused by selecting the new scene doesn't move
        // the top line.
        _lastOperationTime = DateTime.Now;

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                var newScenes = await InsertDesignationScenes(index, presentation, deposition, lines, repo);
                // The first new scene becomes the selection. With no highlighter available
                // InsertDesignationScenes returns an empty list, and scene becomes null.
                scene = newScenes.FirstOrDefault();
                await repo.CommitChanges();
            }
            // Must be set before SelectedScene. The cascade to SelectedDesignation runs
            // OnSelectedDesignationChanged, which refreshes only when the new designation's key
            // matches this one.
            _lastRecordKey = ((scene as IRecordWithAttachment)?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
            SelectedScene = scene;
            if (scene is not null)
            {
                // Waits one second before asking the media bar to show the new scene. The send
                // itself is not awaited, and its faults go to HandleFaulted.
                await Task.Delay(1000);
                ShowInMediaBarMessage message = new(scene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }
        }
    }

    public async Task InsertSelectionBelow()
    {
        if (!TryGetSelection(out var lines, out var deposition, out var designation, out var scene))
        {
            return;
        }

        var presentation = scene.Parent;
        var index = presentation.Children.IndexOf(scene);
        if (index < 0)
        {
            return;
        }

        _lastOperationTime = DateTime.Now;

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // Same as InsertSelectionAbove except that the insert position is one past the
                // selected scene.
                var newScenes = await InsertDesignationScenes(index + 1, presentation, deposition, lines, repo);
                scene = newScenes.FirstOrDefault();
                await repo.CommitChanges();
            }
            _lastRecordKey = ((scene as IRecordWithAttachment)?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
            SelectedScene = scene;
            if (scene is not null)
            {
                await Task.Delay(1000);
                ShowInMediaBarMessage message = new(scene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }
        }
    }

    public Task<ISceneRecord?> AddSelection() => AddSelection(false);
    public async Task<ISceneRecord?> AddSelection(bool scrollTo)
    {
        if (!TryGetSelection(out var lines, out var deposition, out IScriptRecord script))
        {
            return null;
        }

        // Only a plain add stamps the time, which holds back the top-line jump for a second; with
        // scrollTo true the previous stamp is left alone.
        if (scrollTo == false)
        {
            _lastOperationTime = DateTime.Now;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        using (caseContext)
        {
            ISceneRecord? scene;
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // New scenes are appended after the script's last child. The last of them is
                // selected and returned; null means there was no selection, script, case or
                // highlighter.
                var newScenes = await InsertDesignationScenes(script.ChildCount, script, deposition, lines, repo);
                scene = newScenes.LastOrDefault();
                await repo.CommitChanges();
            }
            _lastRecordKey = ((scene as IRecordWithAttachment)?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
            SelectedScene = scene;

            if (scene is not null)
            {
                ViewModelContext.AppMessenger.Notify($"Saved '{scene.GetLabel()}'");
                await Task.Delay(1000);
                ShowInMediaBarMessage message = new(scene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }

            return scene;
        }
    }

    public async Task AddAllAsNewList()
    {
        // Uses every loaded line of the active deposition rather than the selection, and requires
        // a highlighter, falling back to the first option.
        var lines = TranscriptLines.ReadOnly;
        var depo = ActiveDeposition;
        var highlighter = ActiveHighlighter?.Value ?? Highlighters.FirstOrDefault()?.Value;
        if (lines is null || depo is null || highlighter is null || lines.Count is 0)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Trim leading and trailing lines if they are empty.
            var start = 0;
            // Blank leading and trailing lines are trimmed, but both loops stop when start meets
            // end, so at least one line remains. Example: ten lines with indices 0, 1 and 9 blank
            // give start 2, end 8 and seven lines.
            var end = lines.Count - 1;

            while (start < end && string.IsNullOrWhiteSpace(lines[start].Item.Text))
            {
                start++;
            }

            while (end > start && string.IsNullOrWhiteSpace(lines[end].Item.Text))
            {
                end--;
            }

            if (start > 0 || end < lines.Count - 1)
            {
                var count = end - start + 1;
                if (count == 0)
                {
                    return;
                }

                lines = lines.Skip(start).Take(count).ToReadOnly();
            }

            // A null id makes CreateDesignationList propose one and open the edit dialog.
            // Cancelling there throws OperationCanceledException up through this method.
            await CreateDesignationList(lines, null, null, caseContext);
        }
    }

    public async Task CreateDesignationListFromSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition))
        {
            return;
        }

        var highlighter = ActiveHighlighter?.Value ?? Highlighters.FirstOrDefault()?.Value;
        if (highlighter is null)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var transcript = deposition.Transcript;
            var firstLastInitials = TranscriptToolkit.GetLastFirstInitials(transcript.Deponent, null, true);
            var minPageLine = lines.Min(l => l.Item.PageLine);
            // The script id joins the deponent initials and the first selected page-line's PgLn
            // with a hyphen. Passing it in skips the edit prompt in CreateDesignationList.
            var scriptId = $"{firstLastInitials}-{minPageLine.PgLn}";

            await CreateDesignationList(lines, scriptId, null, caseContext);
        }
    }

    public async Task<IScriptRecord> CreateDesignationList(IReadOnlyArray<ITranscriptLineViewModel> lines, string? id, string? name, ICaseContext caseContext)
    {
        // The deposition comes from the first line. An empty list, or a first line without a
        // deposition, throws ArgumentException.
        var deposition = lines.FirstOrDefault()?.Deposition;
        if (deposition is null)
        {
            throw new ArgumentException("Lines must have an associated deposition.");
        }

        // The script record is created before any write context opens and is saved only after its
        // id is settled below.
        DesignationScript script = caseContext.Repository.CreateRecord<DesignationScript>();
        script.Id = id;
        script.Name = name;

        if (id is null)
        {
            // Prompt only if no id was provided.
            var transcript = deposition.Transcript;
            var firstLastInitials = TranscriptToolkit.GetLastFirstInitials(transcript.Deponent, null, true);
            var minPageLine = lines.Min(l => l.Item.PageLine);
            script.Id = $"{firstLastInitials}-{minPageLine.PgLn}";

            // The proposed id is shown in the record editor, where the user may change the id and
            // name before anything is saved.
            var result = await Commands.EditRecords.Execute(
                new EditRecordsCommandParameter
                {
                    Records = script.AsReadOnlyArrayOf()
                });

            if (result.IsCancelled)
            {
                throw new OperationCanceledException();
            }

            id = script.Id;
        }

        _lastOperationTime = DateTime.Now;

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            // The repository is asked for the first available id based on the requested one, so
            // the stored id may differ from the one the caller or the dialog supplied.
            script.Id = await BarcodeHelper.GetFirstAvailableId(id, repo, useAppendedUnderscoreIfChanging: true);
            await repo.Save(script);
            // The script is new and empty, so the scenes go in at index 0.
            await InsertDesignationScenes(0, script, deposition, lines, repo);
            await repo.CommitChanges();
        }

        // After commit, the script's children are read back through the case repository, and the
        // first scene becomes the selection.
        var scene = (await script.GetChildren(caseContext.Repository)).FirstOrDefault();
        _lastRecordKey = ((scene as IRecordWithAttachment)?.Attachment as Designation)?.RecordKey ?? RecordKey.Empty;
        SelectedScene = scene;
        ViewModelContext.AppMessenger.Notify($"Saved '{script.GetLabel()}'");

        if (scene is not null)
        {
            await Task.Delay(1000);
            ShowInMediaBarMessage message = new(scene);
            ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
        }

        return script;
    }

    public async Task AddLinkAtSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out Designation designation))
        {
            return;
        }

        // Requires exactly one selected line; the link is attached at that line.
        Guard.IsCountBetween(1, 1, lines);

        var line = lines[0];
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var dialog = _addLinkModelFactory(designation, line.Item, caseContext);

            if (await dialog.ShowDialog() != DialogResult.Yes)
            {
                return;
            }

            // After Yes the dialog holds the link it produced. This method only reports it, with a
            // cleared-link notice when the link's Unlink attribute is set.
            var result = dialog.Link!;
            if (result.GetAttributes().Unlink is true)
            {
                ViewModelContext.AppMessenger.Notify($"Cleared document link at {line.PageLine}.");
            }
            else
            {
                ViewModelContext.AppMessenger.Notify($"Add link to '{result.Attachment?.GetLabel()}'.");
            }
        }
    }

    public async Task ClearLinkedAtSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out Designation designation))
        {
            return;
        }

        Guard.IsCountBetween(1, 1, lines);

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // Inserts a clear link on the selected designation at the one selected line,
                // passing null for the third argument.
                await TranscriptToolkit.InsertClearLink(designation, lines[0].Item, null, repo);
                await repo.CommitChanges();
            }

            ViewModelContext.AppMessenger.Notify($"Add cleared link to'{designation.Name}'.");
        }
    }


    public async Task SplitBeforeSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out var designation, out var scene))
        {
            return;
        }

        var firstLine = lines[0];
        // Splitting at the designation's own first page-line is refused; the first selected line
        // must lie strictly after it.
        var ok = firstLine.Item.PageLine > designation.Limit.FirstPageLine;

        if (ok is false)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            ISceneRecord? newScene;

            _lastOperationTime = DateTime.Now;
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // The designation is split at the first selected line's page-line; a null result
                // leaves the selection untouched.
                newScene = await TranscriptToolkit.SplitDesignation(scene, designation, firstLine.Item.PageLine, repo);
                await repo.CommitChanges();
            }
            if (newScene is null)
            {
                return;
            }
            // Selection is cleared, then the new designation's key is recorded before selecting
            // its scene, so the follow-up refresh doesn't scroll. Unlike the insert commands, the
            // media bar request is sent without a delay.
            SelectedTranscriptLines.Clear();
            _lastRecordKey = (newScene as IRecordWithAttachment)?.Attachment is Designation d ? d.RecordKey : RecordKey.Empty;
            SelectedScene = newScene;
            if (newScene is not null)
            {
                ShowInMediaBarMessage message = new(newScene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }
        }
    }

    /// <summary>
    /// The last selected line must lie before the designation's last page-line. The split uses
    /// offset: 1 and removeLineCountBeforeSplit: 0; the split before the selection uses no offset.
    /// </summary>
    public async Task SplitAfterSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out var designation, out var scene))
        {
            return;
        }

        ITranscriptLineViewModel lastLine = lines[^1];
        // Mirror of the check in SplitBeforeSelection, using the last selected line, which
        // TryGetSelection's page-line order places at the end.
        var ok = lastLine.Item.PageLine < designation.Limit.LastPageLine;

        if (ok is not true)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            _lastOperationTime = DateTime.Now;
            ISceneRecord? newScene;
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                newScene = await TranscriptToolkit.SplitDesignation(scene, designation, lastLine.Item.PageLine, offset: 1, removeLineCountBeforeSplit: 0, repo);
                await repo.CommitChanges();
            }
            if (newScene is null)
            {
                return;
            }
            SelectedTranscriptLines.Clear();
            _lastRecordKey = (newScene as IRecordWithAttachment)?.Attachment is Designation d ? d.RecordKey : RecordKey.Empty;
            SelectedScene = newScene;
            if (newScene is not null)
            {
                ShowInMediaBarMessage message = new(newScene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }
        }
    }

    public async Task RemoveSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out var designation, out var scene))
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var firstLine = lines[0];
            ITranscriptLineViewModel lastLine = lines[^1];

            ISceneRecord? newScene;
            _lastOperationTime = DateTime.Now;
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // The removed range runs from the first to the last selected page-line, so with a
                // gapped selection the unselected lines between them are removed as well.
                newScene = await TranscriptToolkit.RemoveLines(scene, designation,
                    new PageLineRange(firstLine.Item.PageLine, lastLine.Item.PageLine), repo);
                await repo.CommitChanges();
            }
            if (newScene is null)
            {
                return;
            }
            SelectedTranscriptLines.Clear();
            _lastRecordKey = (newScene as IRecordWithAttachment)?.Attachment is Designation d ? d.RecordKey : RecordKey.Empty;
            SelectedScene = newScene;
            if (newScene is not null)
            {
                ShowInMediaBarMessage message = new(newScene);
                ViewModelContext.AppMessenger.SendAsync(message).HandleFaulted();
            }
        }
    }

    public async Task SetLimitToSelection()
    {
        if (!TryGetSelection(out var lines, out var deposition, out Designation designation))
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            _lastOperationTime = DateTime.Now;
            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // The designation's limit is rewritten from the selected items. Afterwards the
                // selection is cleared and highlights are refreshed in a new read context.
                await TranscriptToolkit.UpdateDesignation(designation, lines.ToItems(), doNotConfirmLinkRange: false, repo);
                await repo.CommitChanges();
            }

            // Recording this key makes the next refresh for this designation leave the top line in
            // place.
            _lastRecordKey = designation.RecordKey;
            SelectedTranscriptLines.Clear();
            using (var repo = await caseContext.Repository.OpenRead())
            {
                await RefreshHighlightedLines(false, false, repo);
            }
        }
    }

    public void SetActiveDeposition(Deposition? depo)
    {
        // A deposition that is already active returns at once. A null argument never takes this
        // path and falls back below to the toolkit's first deposition.
        if (depo is not null && depo?.AutoId == ActiveDeposition?.Value?.AutoId)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var depos = TranscriptToolkit.Depositions;
            // An AutoId of -1 stands for no deposition, and only positive ids are looked up. A
            // deposition missing from the Depositions options leaves the active one unchanged.
            int activeDepositionId = depo?.AutoId ?? depos.FirstOrDefault()?.AutoId ?? -1;
            if (activeDepositionId > 0)
            {
                var selection = Depositions.FirstOrDefault(d => d.Value?.AutoId == activeDepositionId);
                if (selection is not null)
                {
                    ActiveDeposition = selection;
                }
            }
        }
    }

    protected override void OnDragOver(DragDropEventArgs e)
    {
        // A drag is accepted only when GetDragDropLine finds a target line and the selected
        // designation isn't read-only.
        if (GetDragDropLine(e.DragDrop, out var record, out var designation) is not null
            && designation?.Attributes?.IsReadOnly is not true)
        {
            e.IsHandled = true;
        }
    }

    protected override void OnDropped(DragDropEventArgs e)
    {
        var line = GetDragDropLine(e.DragDrop, out var record, out var designation);
        // The same checks are repeated at drop time, because the drag-over result isn't carried to
        // this point.
        if (line is null || record is null || designation is null || designation.Attributes?.IsReadOnly is true)
        {
            return;
        }

        e.IsHandled = true;
        // The link insert runs in the background; HandleFaulted receives its failures.
        HandleDrop(line, record, designation)
            .HandleFaulted();
    }

    protected async Task HandleDrop(ITranscriptLineViewModel droppedAtLine, IMediaRecord droppedRecord, Designation droppedOnDesignation)
    {
        if (ViewModelContext.Case.TryHold(out var caseContext) is false)
        {
            return;
        }

        using (caseContext)
        {
            using var repo = await caseContext.Repository.OpenReadWrite();
            // Whether the link opens split-screen comes from the application setting; the other
            // display flags are fixed to false and no position is given.
            var defaultToSplitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;
            var link = await TranscriptToolkit.InsertLink(droppedOnDesignation, droppedAtLine.Item, droppedRecord,
                hideLink: false, hideText: false, hideVideo: false,
                splitScreen: defaultToSplitScreen, position: null, repo: repo);

            await repo.CommitChanges();
            // The new link is stored on the dropped line after commit.
            droppedAtLine.Link = link;
        }
    }


    protected ITranscriptLineViewModel? GetDragDropLine(DragDropInfo dragDrop, out IMediaRecord? record, out Designation? designation)
    {
        record = null;
        designation = null;

        var transcriptLineRecords = dragDrop.Dragging.ToArrayWhereOfType<ITreeRecordViewModel>();
        // Only a single dragged tree record is accepted.
        if (transcriptLineRecords.Length is not 1)
        {
            // Drop one item at a time.
            return null;
        }

        // Use the attachment if possible.
        record = Record.GetAttachmentOrSelf(transcriptLineRecords[0].Item) as IMediaRecord;
        // The attachment, when the dragged record has one, is what gets linked, and it must pass
        // Link.IsLinkableTarget.
        if (Link.IsLinkableTarget(record) is false)
        {
            return null;
        }

        // Links always go onto the selected designation. The drop target must be a transcript line
        // whose page-line lies inside that designation's range.
        designation = SelectedDesignation;

        if (designation is null || dragDrop.DroppedOnto is not ITranscriptLineViewModel droppedOn)
        {
            return null;
        }

        if (designation.Limit.PageLineRange.Contains(droppedOn.Item.PageLine) is false)
        {
            return null;
        }

        // Masks the drop position down to its OnItem flag, and labels the drag as a copy with a
        // message naming the target and page-line.
        dragDrop.DropPosition &= DropPosition.OnItem;
        dragDrop.Message = $"Add Link to '{record.GetLabel()}' at {droppedOn.PageLine}";
        dragDrop.Operation = DragDropOperation.Copy;

        return droppedOn;
    }

    protected async Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> transcriptLines, IRepositoryReadWriteContext repo)
    {
        // Without an active or available highlighter nothing is inserted, and callers then see no
        // new scene.
        var highlighter = ActiveHighlighter?.Value ?? Highlighters.FirstOrDefault()?.Value;
        if (highlighter is null)
        {
            return [];
        }

        return await TranscriptToolkit.InsertDesignationScenes(index, script, deposition, highlighter, transcriptLines.ToItems(), repo);
    }

    #region Helpers

    public bool TryGetSelection(
        out IReadOnlyArray<ITranscriptLineViewModel> lines,
        out Deposition deposition)
    {

        // Lines come back ordered by page-line, not in selection order, so lines[0] and lines[^1]
        // are the earliest and latest in the transcript. The out values are assigned even when the
        // method returns false.
        lines = SelectedTranscriptLines.ReadOnly
            .OrderBy(l => l.Item.PageLine)
            .ToReadOnly();
        deposition = ActiveDeposition?.Value;

        return deposition is not null && lines.Count > 0;
    }

    protected bool TryGetSelection(
        out IReadOnlyArray<ITranscriptLineViewModel> lines,
        out Deposition deposition,
        out IScriptRecord presentation)
    {
        // Each larger overload adds one more selected record that must be non-null, reusing the
        // smaller overload for the rest.
        presentation = SelectedScript;

        return TryGetSelection(out lines, out deposition)
            && presentation is not null;
    }

    protected bool TryGetSelection(
        out IReadOnlyArray<ITranscriptLineViewModel> lines,
        out Deposition deposition,
        out Designation designation)
    {
        designation = SelectedDesignation;

        return TryGetSelection(out lines, out deposition)
            && designation is not null;
    }

    protected bool TryGetSelection(
        out IReadOnlyArray<ITranscriptLineViewModel> lines,
        out Deposition deposition,
        out Designation designation,
        out ISceneRecord scene)
    {
        scene = SelectedScene;

        return TryGetSelection(out lines, out deposition, out designation)
            && scene is not null;
    }

    protected bool TryGetSelection(
        out IReadOnlyArray<ITranscriptLineViewModel> lines,
        out Deposition deposition,
        out Designation designation,
        out ISceneRecord scene,
        out IScriptRecord presentation)
    {
        presentation = SelectedScript;

        return TryGetSelection(out lines, out deposition, out designation, out scene)
            && presentation is not null;
    }
    #endregion

    #region Dependency Changes

    protected override void OnViewAppeared()
    {
        // Paired with the removal in OnViewDisappeared, so the derived selection flags are
        // recomputed only while the view is shown.
        SelectedTranscriptLines.ItemsChanged += HandleSelectedTranscriptLinesItemsChanged;

        if (ViewModelContext.Case.IsCaseOpen)
        {
            // Removing before adding stops repeated appearances from attaching the toolkit
            // handlers twice.
            TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
            TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
            TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
            TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
        }
        base.OnViewAppeared();

        IsDropAllowed = true;

        // A full reload runs only when the shown options or lines no longer match the toolkit;
        // otherwise only the zoom flags are refreshed.
        if (IsReloadRequired())
        {
            ReloadAll().HandleFaulted();
        }
        else
        {
            RefreshZoom();
        }
    }

    protected override void OnViewDisappeared()
    {
        SelectedTranscriptLines.ItemsChanged -= HandleSelectedTranscriptLinesItemsChanged;
        base.OnViewDisappeared();
    }

    // Transcripts contain large amounts of data, and they may also not be
    // loaded when the case is opened. If the case receives a notification that indicates that
    // there's a potential mismatch between the open case's transcripts and the visible data
    // in the transcript viewer, it can call ReloadAll, which updates the list of transcripts
    // and the current transcript (delayed until the view appears).
    //
    // The operation deals with states that may overlap with other, normal design time operations,
    // so there is a lock to prevent concurrent reloads.
    private Task ReloadAll() => TaskHelper.InvokeOnThreadPool(ReloadAllCore);

    private async Task ReloadAllCore()
    {
        // Only one reload runs at a time; a call arriving during another returns at once without
        // waiting.
        using (TimedLocker.Lock(SyncLock))
        {
            if (_isReloadingAll)
            {
                return;
            }
            _isReloadingAll = true;
        }

        try
        {
            RefreshZoom();
            var previousActive = ActiveDeposition?.Value;
            // Content is cleared before the IsShown check, so a hidden panel ends up empty. When
            // the case has depositions, IsReloadRequired then asks for a reload on the next
            // appearance.
            ClearContent();

            if (IsShown is false)
            {
                return;
            }

            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // Highlighters are built first so later steps can find a highlighter. Depositions
                // come next, preferring the previous active id, and the current record selection
                // is resolved last.
                await RebuildHighlighterOptions();
                RebuildDepositionOptions(previousActive);
                await LoadSelectedRecord();

                var depo = ActiveDeposition?.Value;
                if (depo is not null)
                {
                    // Re-reads the active deposition by primary key with a Deposition media-type
                    // filter to confirm it still exists. Only the result's presence is used; the
                    // option's record stays active.
                    var range = new RecordRange(new RecordFilterList(new PrimaryKeyFilter(depo.AutoId), new MediaTypeInFilter(MediaType.Deposition)));
                    using var repo = await caseContext.Repository.OpenRead();
                    depo = (await repo.Select<Deposition>(range)).FirstOrDefault();
                }

                if (depo is null)
                {
                    ActiveDeposition = null;
                }
                // If the active deposition is gone, the selected deposition is tried;
                // SetActiveDeposition falls back to the first deposition when that is null.
                if (ActiveDeposition is null)
                {
                    // Transcripts were unloaded, possibly because they were duplicates.
                    // Attempt to access the previous selection's content.
                    SetActiveDeposition(SelectedDeposition);
                }
            }
        }
        finally
        {
            using (TimedLocker.Lock(SyncLock))
            {
                // Cleared in finally so a failed or early-returning reload doesn't block every
                // later reload.
                _isReloadingAll = false;
            }
        }
    }

    private async Task RebuildHighlighterOptions()
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            var highlighters = TranscriptToolkit.Highlighters;
            // With no active highlighter, id 1 is preferred, and the first option is used when no
            // option has that id.
            var selectedId = ActiveHighlighter?.Value?.Id ?? 1;
            // Each option receives a select callback and an IsSelected predicate. Both compare Ids
            // with the current ActiveHighlighter, looking the option up in Highlighters when
            // selected.
            var options = highlighters.SelectToReadOnly(h => RecordOption.Create(h, i =>
                {
                    ActiveHighlighter = Highlighters.FirstOrDefault(s => s.Value?.Id == i?.Id);
                },
                i => ActiveHighlighter?.Value?.Id == i?.Id));
            var selection = options.FirstOrDefault(h => h.Value?.Id == selectedId) ?? options.FirstOrDefault();

            PublishHighlighterOptions(options, selection);

            using var repo = await caseContext.Repository.OpenRead();
            // Highlight colours depend on the options, so lines are repainted without forcing a
            // reload or keeping the top line.
            await RefreshHighlightedLines(false, false, repo);
        }
    }

    internal void PublishHighlighterOptions(IReadOnlyArray<RecordOption<Highlighter>> options, RecordOption<Highlighter>? selection)
    {
        // Clearing first makes the old option raise its IsSelected change before notifications are
        // suspended; the new list and selection are then set inside the suspension scope.
        ActiveHighlighter = null;
        using (BeginNotifySuspensionScopeLocked(true))
        {
            Highlighters = options;
            ActiveHighlighter = selection;
        }
    }

    private void RebuildDepositionOptions(Deposition? previousActive = null)
    {
        var depos = TranscriptToolkit.Depositions;
        foreach (var depo in depos)
        {
            // Throws if any deposition from the toolkit lacks a transcript.
            Guard.IsNotNull(depo.Transcript);
        }
        // Id precedence: the current active deposition, then the one active before a reload, then
        // the toolkit's first, else -1, which matches no option so the first option is chosen.
        var activeDepoId = ActiveDeposition?.Value?.AutoId ?? previousActive?.AutoId ?? depos.FirstOrDefault()?.AutoId ?? -1;

        var options = depos.SelectToReadOnly(d => RecordOption.Create(d));
        var selection = options.FirstOrDefault(h => h.Value?.AutoId == activeDepoId) ?? options.FirstOrDefault();

        PublishDepositionOptions(options, selection);
    }

    internal void PublishDepositionOptions(IReadOnlyArray<RecordOption<Deposition>> options, RecordOption<Deposition>? selection)
    {
        using (BeginNotifySuspensionScopeLocked(true))
        {
            Depositions = options;
            ActiveDeposition = selection;
            // SelectedDeposition follows the new selection. When not pinned it calls
            // SetActiveDeposition, which returns early because the AutoId already matches.
            SelectedDeposition = selection?.Value;
        }
    }

    /// <summary>
    /// Loads the selected record and refreshes the highlighted lines. The record may be passed in via the
    /// aggregated message system (RecordSelectionChangedMessage); otherwise the media bar's selection is used.
    /// Concurrent selection updates are skipped while one is in progress.
    /// </summary>
    /// <param name="record">The record to process</param>
    private async Task LoadSelectedRecord(ICaseRecord? record = null)
    {
        // Only one selection resolution runs at a time; later calls arriving meanwhile are
        // dropped, not queued.
        using (TimedLocker.Lock(SyncLock))
        {
            if (_isUpdatingSelection)
            {
                return;
            }
            _isUpdatingSelection = true;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            // Every exit path must clear the flag, otherwise RefreshHighlightedLines would keep
            // returning early.
            EndUpdatingSelection();
            return;
        }

        using (caseContext)
        {
            IRepositoryReadContext repo;
            try
            {
                repo = await caseContext.Repository.OpenRead();
            }
            catch
            {
                // If opening the repository fails, the flag is cleared before the exception is
                // rethrown.
                EndUpdatingSelection();
                throw;
            }

            using (repo)
            {
                try
                {
                    // Prioritize navigation styles that resolve to deposition.
                    if (record is null)
                    {
                        // Without a record from the message, the media bar's first selected item
                        // is used.
                        record = NavigationService.MediaBar.ActiveContent?.SelectedItems.FirstOrDefault();
                    }
                    if (record is Notebook notebook)
                    {
                        // A notebook stands for the record it is attached to.
                        record = notebook.Attachment;
                    }

                    var firstAvailableDepo = TranscriptToolkit.Depositions.FirstOrDefault();

                    // With nothing selected anywhere, the active deposition, or else the toolkit's
                    // first one, is used.
                    if (record is null)
                    {
                        var nextDepo = ActiveDeposition?.Value ?? firstAvailableDepo;
                        record = nextDepo;
                    }

                    // Deposition-level records select only a deposition, namely the one
                    // FindL1Media returns when that result is a Deposition.
                    if (record is Deposition or DepositionSegment or Designation)
                    {
                        var mediaRecord = record as IMediaRecord;
                        if (mediaRecord?.FindL1Media() is Deposition mediaDepo)
                        {
                            SelectedDeposition = mediaDepo;
                        }
                    }
                    else if (record is Link link)
                    {
                        // Selecting a link also sets selection on its Designation.
                        var designation = link.Parent;
                        // The scene lookup is skipped when the selected scene already holds the
                        // link's designation.
                        if (SelectedScene?.Attachment != designation)
                        {
                            ISceneRecord? scene = null;
                            if (designation is not null)
                            {
                                var scenes = await repo.FindRecordsHavingAttachment(designation.DatabaseId.AsReadOnlyArrayOf());
                                scene = scenes.OfType<ISceneRecord>().FirstOrDefault();
                            }
                            if (scene is not null)
                            {
                                SelectedScene = scene;
                            }
                            else
                            {
                                // No scene holds the designation, so the script selection is
                                // cleared, which also clears the scene.
                                SelectedScript = null;
                            }
                        }
                        // Setting the link last cascades SelectedDesignation to link.Parent,
                        // whether or not a scene was found.
                        SelectedLink = link;
                    }
                    else if (record is IScriptRecord script)
                    {
                        await ((IParentRecordBase)script).LoadChildren(repo);
                        // Selects the first scene whose attachment is a designation; a script with
                        // none is selected on its own.
                        if (script.Children.ReadOnly.OfType<ISceneRecord>().FirstOrDefault(c => c.Attachment is Designation) is { } sceneRecord)
                        {
                            SelectedScene = sceneRecord;
                        }
                        else
                        {
                            SelectedScript = script;
                        }
                    }
                    else if (record is ISceneRecord scene)
                    {
                        // Scenes without a designation attachment are ignored.
                        if (scene.Attachment is Designation)
                        {
                            SelectedScene = scene;
                        }
                    }

                    var newDepo = SelectedDeposition;
                    if (newDepo is null)
                    {
                        // If no deposition resolved, the first available one is selected; when not
                        // pinned, that also makes it active.
                        SelectedDeposition = firstAvailableDepo;
                    }
                    else
                    {
                        var activeMatchesSelection = ActiveDeposition?.Value?.IsEquivalent(newDepo) ?? false;

                        if (ActiveDeposition is null || (IsPinned is false && activeMatchesSelection is false))
                        {
                            SetActiveDeposition(newDepo);
                            // Returning skips the refresh below. When SetActiveDeposition does
                            // switch the deposition, OnActiveDepositionChanged starts its own
                            // refresh.
                            return;
                        }
                    }
                }
                finally
                {
                    // The flag is cleared before the refresh below, because
                    // RefreshHighlightedLines returns early while it is set.
                    EndUpdatingSelection();
                }

                bool keepTopLine = false;
                var selectedDesignation = SelectedDesignation;
                if (selectedDesignation?.Limit is ILimit limit && TranscriptTopLine?.Item is TranscriptLine topLine)
                {
                    if (limit.PageLineRange.Contains(topLine.PageLine))
                    {
                        // If the current top line already lies inside the selected designation,
                        // the refresh keeps it instead of scrolling.
                        keepTopLine = true;
                    }
                }
                await RefreshHighlightedLines(false, keepTopLine, repo);
                // Resetting both markers lets later refreshes scroll again.
                _lastOperationTime = DateTime.MinValue;
                _lastRecordKey = RecordKey.Empty;
            }
        }
    }

    private void EndUpdatingSelection()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            _isUpdatingSelection = false;
        }
    }

    private ITranscriptLineViewModel? GetFirstLine(IHasLimit? hasLimit)
    {
        // Returns the first line at or after the limit's first page-line. A limit starting on a
        // page-line absent from the transcript therefore lands on the next line present.
        var limit = hasLimit?.Limit;
        if (limit is null) return null;
        var firstPageLine = limit.FirstPageLine;
        foreach (var line in TranscriptLines.ReadOnly)
        {
            if (line.Item.PageLine >= firstPageLine)
            {
                return line;
            }
        }
        return null;
    }

    private async Task RefreshHighlightedLines(
        bool forceRefresh,
        bool keepTopLineIfPossible,
        IRepositoryReadContext repo)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // Refreshes are suppressed while LoadSelectedRecord is resolving; it runs one itself
            // when done.
            if (_isUpdatingSelection)
            {
                return;
            }
        }

        // A pass that keeps the top line doesn't ask to scroll.
        var pass = _highlightRefresh.Begin(wantsScroll: keepTopLineIfPossible is false);
        var perf = PerformanceTimer.StartNew(SelectedDesignation?.Name);

        try
        {
            var depo = ActiveDeposition?.Value;
            var segments = ReadOnlyArray<DepositionSegment>.Empty;
            var designations = ReadOnlyArray<Designation>.Empty;
            var links = ReadOnlyArray<Link>.Empty;
            var scenes = ReadOnlyArray<ISceneRecord>.Empty;
            var script = SelectedScript;
            var scene = SelectedScene;
            var designation = SelectedDesignation;
            var lines = TranscriptLines.ReadOnly;

            // Lines are reloaded when forced, when none are loaded, or when the loaded lines
            // belong to a deposition other than the active one.
            if (forceRefresh || lines.Count == 0 ||
                lines[0].Deposition?.IsEquivalent(depo) is false)
            {
                await ReloadTranscriptLines(keepTopLineIfPossible, repo);
                lines = TranscriptLines.ReadOnly;
                perf.Mark("Loaded lines");
            }

            if (lines.Count is 0)
            {
                // No transcript: highlighted scenes are emptied and the top line is cleared.
                HighlightedScenes = scenes;
                TranscriptTopLine = null;
                perf.Mark("Done! (no lines)");
                return;
            }

            // Data is gathered here, before the main thread: segments of the deposition, the
            // selected script's scenes and their designations, and the selected designation's
            // links.
            if (depo is not null)
            {
                await repo!.LoadChildren(depo.AsReadOnlyArrayOf());
                segments = depo.Children.ReadOnly;
            }
            if (designation is not null && scene is null)
            {
                var records = await repo.FindRecordsHavingAttachment(designation.DatabaseId.AsReadOnlyArrayOf());
                scene = records.OfType<ISceneRecord>().FirstOrDefault();
                perf.Mark("Loaded scene record");
            }
            if (script is not null)
            {
                await script.LoadChildren(repo);
                scenes = script.Children.ReadOnly.ToReadOnly<ISceneRecord>();
                designations = scenes.Select(c => c.Attachment as Designation).WhereNotNull().ToReadOnly();
            }
            if (designation is not null)
            {
                var children = await repo.SelectChildren(designation);
                links = children.ToReadOnly<Link>();
            }
            perf.Mark("Prepared designation");
            // A newer pass has begun, so this one stops before touching any line.
            if (_highlightRefresh.IsSuperseded(pass))
            {
                perf.Mark("Superseded before apply");
                return;
            }

            var applied = false;

            // Line states are changed only on the main thread, and the superseded check is
            // repeated there because another pass may have begun while waiting.
            await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
            {
                if (_highlightRefresh.IsSuperseded(pass))
                {
                    perf.Mark("Superseded at apply");
                    return;
                }

                applied = true;
                // Every line touched gets a notification suspension. DeferredAction disposes them
                // all when the block exits, including the early returns, so change notices are
                // raised after all states are set.
                List<IDisposable> suspensions = [];

                using (new DeferredAction(() => suspensions.DisposeEach()))
                {
                    HighlightedScenes = scenes;

                    // Prepare lines for recycling.
                    foreach (var line in lines)
                    {
                        // Every line is reset first, because lines are reused across passes and
                        // would otherwise keep stale highlights.
                        suspensions.Add(line.BeginNotifySuspensionScope());
                        line.IsFirstInSegment = false;
                        line.IsActiveDesignation = false;
                        line.Highlighter = null;
                        line.Link = null;
                        line.Designation = null;
                    }

                    perf.Mark("Cleared line states");

                    // Apply segment start lines:
                    foreach (var segment in segments)
                    {
                        // Marks the line where each segment begins; a segment whose first
                        // page-line isn't loaded is skipped.
                        var index = lines.FindLineIndex(segment.Limit?.FirstPageLine);
                        if (index >= 0)
                        {
                            var line = lines[index];
                            suspensions.Add(line.BeginNotifySuspensionScope());
                            line.IsFirstInSegment = true;
                        }
                    }

                    perf.Mark("Set segment indicators");

                    // With no scenes there is nothing to highlight. The top line moves to the
                    // first line unless it is being kept.
                    if (scenes.Count is 0 && HighlightedScenes.Count is 0)
                    {
                        if (keepTopLineIfPossible is false)
                        {
                            TranscriptTopLine = lines[0];
                        }
                        return;
                    }

                    // If the selected deposition isn't the displayed one, no designations are
                    // painted. The view returns to the top unless pinned.
                    if (SelectedDeposition?.IsEquivalent(depo) is false)
                    {
                        if (IsPinned is false)
                        {
                            TranscriptTopLine = lines[0];
                        }
                        return;
                    }

                    // Should only execute with a selected script and designation(s).
                    foreach (var d in designations)
                    {
                        // Only designations whose grandparent, the segment's parent, is the
                        // displayed deposition are painted.
                        if (d?.Parent?.Parent?.IsEquivalent(depo) is not true)
                        {
                            continue;
                        }

                        // The highlighter is the option whose Id matches the designation's limit;
                        // a missing option paints no colour.
                        var highlighter = Highlighters.FirstOrDefault(h => h.Value?.Id == d?.Limit?.HighlighterId)?.Value;
                        var isActive = d.AutoId == designation?.AutoId;
                        var index = lines.FindLineIndex(d.Limit?.FirstPageLine);
                        var lastIndex = lines.FindLineIndex(d.Limit?.LastPageLine);

                        // Both ends must be found and in order, otherwise the designation is
                        // skipped.
                        if (index >= 0 && lastIndex >= index)
                        {
                            for (var i = index; i <= lastIndex; i++)
                            {
                                var line = lines[i];
                                suspensions.Add(line.BeginNotifySuspensionScope());
                                if (isActive || !line.IsActiveDesignation)
                                {
                                    // Update highlighter if inactive or if the line is assigned to an active designation.
                                    line.Highlighter = highlighter;
                                }
                                line.IsActiveDesignation |= isActive;
                                line.Designation = d;

                                if (isActive)
                                {
                                    // Links are shown only for the active designation, one per
                                    // line at a matching page-line.
                                    line.Link = links.FirstOrDefault(l => l.PageLine == line.Item.PageLine);
                                }
                            }
                        }
                    }

                    perf.Mark("Set line states");
                }
            });

            // The pass was superseded on the main thread, so scrolling is left to the newer pass.
            if (!applied)
            {
                return;
            }

            if (_highlightRefresh.TakeScroll(keepTopLineIfPossible is false))
            {
                // The designation just produced by an edit keeps the current view.
                if (_lastRecordKey.IsEmpty is false && designation?.RecordKey == _lastRecordKey)
                {
                    return;
                }

                // Within one second of an edit command, the top line is left alone.
                if ((DateTime.Now - _lastOperationTime).TotalSeconds > 1)
                {
                    TranscriptTopLine = GetPreferredTopLine();
                    perf.Mark("Set top line");
                }
            }
        }
        finally
        {
            // Ends the pass in finally so an exception or early return doesn't leave it open.
            _highlightRefresh.End(pass);
            perf.Stop();
        }
    }

    protected async Task RefreshHighlightedLines(bool forceRefresh = false, bool keepTopLineIfPossible = false)
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        using (caseContext)
        {
            // Convenience overload that opens its own read context for the duration of the
            // refresh.
            using var repo = await caseContext.Repository.OpenRead();
            await RefreshHighlightedLines(forceRefresh, keepTopLineIfPossible, repo);
        }
    }

    /// <summary>
    /// Determines where to keep the top line on the view based on the pinning preference and the current states of the related properties.
    /// </summary>
    private ITranscriptLineViewModel? GetPreferredTopLine()
    {
        var depo = ActiveDeposition?.Value;
        if (depo is null)
        {
            return null;
        }

        // When the selected designation lies in another deposition, a pinned view keeps its top
        // line and an unpinned one goes to the first line.
        if (!depo.IsEquivalent(SelectedDesignation?.Parent?.Parent))
        {
            return IsPinned
                ? TranscriptTopLine
                : TranscriptLines?.FirstOrDefault()
            ;
        }

        // Fallback order: the designation's first line, then the segment's first line, then the
        // first transcript line, then null, whenever the candidate belongs to another deposition.
        var line = GetFirstLine(SelectedDesignation);
        if (!depo.IsEquivalent(line?.Deposition))
        {
            line = GetFirstLine(SelectedDepositionSegment);
            if (depo != line?.Deposition)
            {
                line = TranscriptLines.FirstOrDefault();
                if (depo != line?.Deposition)
                {
                    line = null;
                }
            }
        }
        return line;
    }

    private void ClearContent()
    {
        // Clearing SelectedScript also clears scene and designation through the setters. Clearing
        // ActiveDeposition unbinds its Changed handler and starts OnActiveDepositionChanged for
        // the empty state.
        ClearSearch();
        TranscriptLines.Clear();
        SelectedTranscriptLines.Clear();
        Highlighters = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
        SelectedDeposition = null;
        SelectedScript = null;
        ActiveHighlighter = null;
        ActiveDeposition = null;
        TranscriptTopLine = null;
    }

    private void RefreshZoom()
    {
        var settings = OblaRoContext.AppSettings.Designations;
        var maxSize = settings.TranscriptTextSizes.Max();
        var minSize = settings.TranscriptTextSizes.Min();

        // Zoom is possible only while the current size lies strictly between the smallest and
        // largest configured sizes.
        CanZoomIn = settings.TranscriptTextStyle.Format.FontSize < maxSize;
        CanZoomOut = settings.TranscriptTextStyle.Format.FontSize > minSize;
    }

    protected override async Task OnCaseClosed(CaseClosedMessage msg)
    {
        // Toolkit events are detached before the reload, so changes during closing don't rebuild
        // options.
        TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
        TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
        await base.OnCaseClosed(msg);
        await ReloadAll();
    }

    protected override async Task OnCaseOpened(CaseOpenedMessage msg)
    {
        await base.OnCaseOpened(msg);
        await ReloadAll();
        // Handlers are attached only after the reload, so the reload itself isn't repeated by
        // toolkit change events.
        TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
        TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
    }

    private void BindDesignation(Designation? designation)
    {
        if (designation is null)
        {
            return;
        }
        // Bound in the SelectedDesignation setter and unbound when the designation is replaced.
        // Each event leads to a highlight refresh.
        designation.AssociatedChangedAsync += Designation_AssociatedChanged;
        designation.ChildCollectionChanged += Designation_ChildCollectionChanged;
        designation.ChildAssociatedDeleted += Designation_ChildAssociatedDeleted;
    }

    private void UnbindDesignation(Designation? designation)
    {
        if (designation is null)
        {
            return;
        }
        designation.AssociatedChangedAsync -= Designation_AssociatedChanged;
        designation.ChildCollectionChanged -= Designation_ChildCollectionChanged;
        designation.ChildAssociatedDeleted -= Designation_ChildAssociatedDeleted;
    }

    private void BindDeposition(Deposition depo)
    {
        depo.Changed += Deposition_Changed;
    }

    private void UnbindDeposition(Deposition depo)
    {
        depo.Changed -= Deposition_Changed;
    }

    private void Deposition_Changed(object? sender, EventArgs e)
    {
        // A changed deposition forces the lines to reload while keeping the top line.
        RefreshHighlightedLines(forceRefresh: true, keepTopLineIfPossible: true).HandleFaulted();
    }

    private void Designation_ChildAssociatedDeleted(object sender, RecordKeysEventArgs e)
    {
        RefreshHighlightedLines().HandleFaulted();
    }

    private void Designation_ChildCollectionChanged(object? sender, CollectionChangeEventArgs e)
    {
        // Link collection changes keep the top line; the other designation events allow scrolling.
        RefreshHighlightedLines(keepTopLineIfPossible: true).HandleFaulted();
    }

    private Task Designation_AssociatedChanged(object sender, EventArgs e)
    {
        return RefreshHighlightedLines();
    }

    private void HandleRecordSelectionChanged(object a, RecordSelectionChangedMessage msg)
    {
        // Only the first case record in the message is resolved.
        LoadSelectedRecord(msg.Records.OfType<ICaseRecord>().FirstOrDefault()).HandleFaulted();
    }

    private Task TranscriptToolkit_HighlightersChanged(object? sender, EventArgs e)
    {
        return RebuildHighlighterOptions();
    }

    private Task TranscriptToolkit_DepositionsChanged(object? sender, EventArgs e)
    {
        // The deposition rebuild is synchronous, so it's wrapped to match the toolkit's
        // task-returning event signature.
        return TaskHelper.InvokeAndReturnAsTask(() => RebuildDepositionOptions());
    }

    private void HandleSelectedTranscriptLinesItemsChanged(object? sender, CollectionChangeEventArgs<ITranscriptLineViewModel> e)
    {
        OnSelectedLinesChanged();
    }

    private void OnSelectedLinesChanged()
    {
        var depo = ActiveDeposition?.Value;
        var selectedDepo = SelectedDeposition;
        var selectedScene = SelectedScene;
        var selectedDesignation = SelectedDesignation;

        // Sorted by LineIndex, so the contiguity test below works on transcript order.
        var lines = SelectedTranscriptLines.ReadOnly.OrderBy(l => l.LineIndex).ToReadOnly();

        var hasSelectedLines = lines.Count > 0;

        var hasDepoMatch = selectedDepo?.IsEquivalent(depo) is true;
        // Scene-relative flags require the selected deposition to be the displayed one, and both a
        // scene and a designation to be selected.
        var hasSelectedLineInSelectedScene = hasDepoMatch && selectedScene is not null && selectedDesignation is not null;

        var hasSelectedContiguousLines = false;
        var hasSelectedLinesInSelectedScene = false;
        var hasPartialSelectedLinesInSelectedScene = false;
        var selectedLineFollowsLimitStart = false;
        var selectedLinePrecedesLimitStop = false;

        if (lines.Count > 0)
        {
            var firstLine = lines[0];
            var lastLine = lines[^1];

            var encounteredSelectedLine = false;
            var isContiguous = true;

            // Contiguity means LineIndex rises by one at each step. Example: 4, 5, 6 passes, while
            // 4, 6 fails at 6.
            var lineIndex = firstLine.LineIndex - 1;
            foreach (var line in lines)
            {
                encounteredSelectedLine = true;
                if (line.LineIndex != lineIndex + 1)
                {
                    isContiguous = false;
                    break;
                }
                lineIndex++;
            }
            hasSelectedContiguousLines = encounteredSelectedLine && isContiguous;

            // The scene-range checks run only for a contiguous selection in the selected scene.
            var cached = hasSelectedContiguousLines && hasSelectedLineInSelectedScene;
            if (cached)
            {
                var firstPageLine = selectedDesignation?.Limit?.FirstPageLine ?? PageLine.MinValue;
                var lastPageLine = selectedDesignation?.Limit?.LastPageLine ?? PageLine.MinValue;
                foreach (var line in lines)
                {
                    // One selected line inside the designation's page-line range is enough.
                    if (firstPageLine <= line.Item.PageLine && line.Item.PageLine <= lastPageLine)
                    {
                        hasSelectedLinesInSelectedScene = true;
                        break;
                    }
                }
            }

            // Check for partial selection:
            if (hasSelectedLinesInSelectedScene && cached)
            {
                var firstPageLine = selectedDesignation!.Limit.FirstPageLine;
                var lastPageLine = selectedDesignation!.Limit.LastPageLine;
                var firstSelectedPageLine = firstLine.Item.PageLine;
                var lastSelectedPageLine = lastLine.Item.PageLine;

                // Partial means the selection starts after the designation's first page-line or
                // ends before its last. Example: limit 5:1 to 5:20 and selection 5:3 to 5:8 is
                // partial.
                hasPartialSelectedLinesInSelectedScene = firstSelectedPageLine > firstPageLine ||
                                                         lastSelectedPageLine < lastPageLine;
            }


            // Check if first line begins inside:
            if (hasSelectedLines && hasSelectedLineInSelectedScene)
            {
                var firstPageLine = selectedDesignation!.Limit.FirstPageLine;
                var lastPageLine = selectedDesignation!.Limit.LastPageLine;
                var firstSelectedPageLine = firstLine.Item.PageLine;

                // These two flags need no contiguity. With the same example, 5:3 follows the start
                // and lies within the range, and 5:8 precedes the stop.
                selectedLineFollowsLimitStart = firstSelectedPageLine > firstPageLine &&
                                                firstSelectedPageLine <= lastPageLine;
            }

            // Check if last line ends inside:
            if (hasSelectedLines && hasSelectedLineInSelectedScene)
            {
                var firstPageLine = selectedDesignation!.Limit.FirstPageLine;
                var lastPageLine = selectedDesignation!.Limit.LastPageLine;
                var lastSelectedPageLine = lastLine.Item.PageLine;

                selectedLinePrecedesLimitStop = firstPageLine <= lastSelectedPageLine &&
                                                lastSelectedPageLine < lastPageLine;
            }
        }

        HasContiguousSelectedLines = hasSelectedContiguousLines;
        HasSelectedLines = hasSelectedLines;
        // Preview needs a contiguous selection and a transcript synced to media.
        CanPreviewSelection = hasSelectedContiguousLines && MediaRecord.IsTranscriptSynced(depo);
        HasContiguousSelectedLinesInSelectedScene = hasSelectedLineInSelectedScene && hasSelectedLinesInSelectedScene;
        HasPartialContiguousSelectedLinesInSelectedScene = hasSelectedLineInSelectedScene && hasPartialSelectedLinesInSelectedScene;

        HasSelectedRangeBeginInSelectedSceneAfterLimitStart = selectedLineFollowsLimitStart;
        HasSelectedRangeEndInSelectedSceneBeforeLimitStop = selectedLinePrecedesLimitStop;

        // The composite flags have no backing fields, so every dependent name is announced
        // explicitly.
        OnPropertyChanged(nameof(HasSelectedLines));
        OnPropertyChanged(nameof(HasContiguousSelectedLines));
        OnPropertyChanged(nameof(HasContiguousSelectedLinesInSelectedScene));
        OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScript));
        OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScene));
        OnPropertyChanged(nameof(HasSelectedLinesAndSelectedScript));
        OnPropertyChanged(nameof(HasContiguousSelectedLinesAndSelectedScene));
        OnPropertyChanged(nameof(HasSingleSelectedLineInSelectedScene));
        OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStart));
        OnPropertyChanged(nameof(HasSelectedRangeBeginInSelectedSceneAfterLimitStartAndNotReadOnly));
        OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStop));
        OnPropertyChanged(nameof(HasSelectedRangeEndInSelectedSceneBeforeLimitStopAndNotReadOnly));
        OnPropertyChanged(nameof(HasPartialContiguousSelectedLinesInSelectedSceneAndNotReadOnly));
    }

    private async Task OnActiveDepositionChanged()
    {
        var depo = ActiveDeposition?.Value;
        // Publishing requires a deposition whose transcript is synced to media.
        SourceLabel = depo?.GetLabel() ?? "No transcript selected.";
        CanPublishSelectionAsVideo = depo is not null && MediaRecord.IsTranscriptSynced(depo);

        // Keeps the selected deposition in step with the displayed one before the search is
        // cleared and highlights are refreshed.
        SelectedDeposition = depo;
        ClearSearch();

        if (ViewModelContext.Case.TryHold(out var caseContext))
        {
            using (caseContext)
            {
                using var repo = await caseContext.Repository.OpenRead();
                await RefreshHighlightedLines(false, false, repo);
            }
        }
    }

    private async Task OnSelectedDesignationChanged()
    {
        // Selected lines are always cleared. A refresh runs only when the new designation is the
        // one the last edit produced; other changes refresh through other paths.
        SelectedTranscriptLines.Clear();
        if (SelectedDesignation?.RecordKey == _lastRecordKey &&
            ViewModelContext.Case.TryHold(out var caseContext))
        {
            using (caseContext)
            {
                using var repo = await caseContext.Repository.OpenRead();
                await RefreshHighlightedLines(false, false, repo);
            }
        }
    }

    private async Task ReloadTranscriptLines(bool keepTopLine, IRepositoryReadContext? repo)
    {
        var depo = ActiveDeposition?.Value;
        var transcript = depo?.Transcript;
        var originalLinesLoaded = TranscriptLines.Count > 0;
        // The top line index and the selected line indices are kept only when keepTopLine is true;
        // otherwise the view restarts at index 0 with no selection restored.
        var topLineIndex = TranscriptTopLine?.LineIndex ?? 0;
        var selectedLineIndices = Array.Empty<int>();
        var transcriptLinesLoaded = false;

        if (keepTopLine is false)
        {
            TranscriptTopLine = null;
            topLineIndex = 0;
        }
        else
        {
            var selected = SelectedTranscriptLines;
            selectedLineIndices = selected.Select(s => s.LineIndex).ToArray();
        }
        try
        {
            if (depo is not null && transcript is not null)
            {
                var exists = false;
                try
                {
                    // An ArgumentException is treated as the deposition having been removed: it's
                    // deactivated, and the lines are cleared in finally.
                    exists = await repo.Exists(depo);
                }
                catch (ArgumentException)
                {
                    // Deposition was removed
                    ActiveDeposition = null;
                }

                if (exists)
                {
                    // Child count and children are refreshed before the transcript lines are read.
                    depo.ChildCount = await repo.GetChildCount(depo);
                    await depo.LoadChildren(repo);
                    if (depo.TryGetTranscriptLines(out var newLines) is false)
                    {
                        var path = transcript.GetAbsoluteFilePath();
                        // An error is logged only when lines had been shown before and the
                        // transcript file is missing.
                        if (originalLinesLoaded &&
                            OblaRoContext.FileManager.IsFile(path) is false)
                        {
                            Log.Error($"Transcript file not found:{Str.Nl2}{path}");
                        }
                    }
                    else
                    {
                        transcriptLinesLoaded = true;
                        var originalLines = TranscriptLines.ReadOnly;
                        // Same deposition, same line count and same first and last page-lines: the
                        // existing line models are reused and only their items are replaced.
                        if (originalLines.FirstOrDefault()?.Deposition.IsEquivalent(depo) is true &&
                            newLines.Count == originalLines.Count &&
                            originalLines[0].Item.PageLine == newLines[0].PageLine &&
                            originalLines[^1].Item.PageLine == newLines[^1].PageLine)
                        {
                                // Optimization for reposting the same depo.
                                await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
                                {
                                    // Even though the lines are in sequential order, assigning
                                    // each one to itself forces each attached highlighter, link,
                                    // etc. to refresh interdependent collections (ReadOnlyProperties, etc.).
                                    for (var i = 0; i < originalLines.Count; i++)
                                    {
                                        var line = originalLines[i];
                                        line.Item = null;
                                        line.Item = newLines[i];
                                    }
                                });
                        }
                        else
                        {
                            // Reached when the shown lines belong to another deposition, when
                            // none are shown, or when their count or first/last page-line differs.
                            var models = newLines.Select(CreateLine).ToReadOnly();
                            // Otherwise new line models are built and swapped in with
                            // notifications suspended on both this view model and the line list.
                            using (BeginNotifySuspensionScope())
                            using (TranscriptLines.BeginNotifySuspensionScope())
                            {
                                // The top line is restored by index, becoming null when the new
                                // transcript is shorter.
                                TranscriptTopLine = topLineIndex < models.Count ? models[topLineIndex] : null;
                                Transcript.SetLines(models);
                            }
                            // Selection is restored by index, dropping indices past the end.
                            // Example: indices 3, 4 and 9 with 8 new lines restore 3 and 4.
                            if (selectedLineIndices.Length > 0)
                            {
                                var subset = new List<ITranscriptLineViewModel>();
                                foreach (var i in selectedLineIndices)
                                {
                                    if (i < models.Count)
                                    {
                                        subset.Add(models[i]);
                                    }
                                }
                                SelectedTranscriptLines.SetItems(subset.AsReadOnlyArray());
                            }
                            else
                            {
                                SelectedTranscriptLines.Clear();
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            // Any path that didn't load lines, including exceptions, leaves both the lines and the
            // selection empty.
            if (transcriptLinesLoaded is false)
            {
                TranscriptLines.Clear();
                SelectedTranscriptLines.Clear();
            }
        }
        return;

        ITranscriptLineViewModel CreateLine(TranscriptLine l, int i)
        {
            // Passes the line's index through to the toolkit, along with the captured deposition.
            return TranscriptToolkit.CreateLineModel(l, depo!, i);
        }
    }
    private bool IsReloadRequired()
    {
        if (ViewModelContext.Case.IsCaseOpen is false)
        {
            // With no case open, a reload is needed only if something is still shown.
            return TranscriptLines.Count > 0 || Depositions.Count > 0 || ActiveDeposition is not null;
        }

        var depos = TranscriptToolkit.Depositions;
        var depoCount = Depositions.Count;

        // Depositions are compared by count and then by AutoId in order, so a reordering also
        // requires a reload.
        if (depoCount != depos.Count)
        {
            return true;
        }

        for (var i = 0; i < depos.Count; i++)
        {
            var id = Depositions[i].Value?.AutoId;
            if (id != depos[i].AutoId)
            {
                return true;
            }
        }

        var highlighters = TranscriptToolkit.Highlighters;
        var highlighterCount = Highlighters.Count;

        // Highlighters are compared the same way, by count and then by Id in order.
        if (highlighterCount != highlighters.Count)
        {
            return true;
        }

        for (var i = 0; i < highlighters.Count; i++)
        {
            var id = Highlighters[i].Value?.Id;
            if (id != highlighters[i].Id)
            {
                return true;
            }
        }

        if (ActiveHighlighter is null && highlighters.Count > 0)
        {
            // A highlighter should always be selected after enumerating the available options.
            return true;
        }

        var active = ActiveDeposition?.Value;
        if (active is null)
        {
            // No active deposition while depositions exist means the options were never settled.
            return depos.Count > 0;
        }

        if (depos.Any(d => d.AutoId == active.AutoId) is false)
        {
            return true;
        }

        var firstLine = TranscriptLines.ReadOnly.FirstOrDefault();
        if (firstLine is null)
        {
            // The active deposition is valid but no lines are loaded, so a reload is needed.
            return true;
        }

        // A reload is also needed when the shown lines belong to a deposition other than the
        // active one.
        return firstLine.Deposition.IsEquivalent(active) is false;
    }
    #endregion
}
