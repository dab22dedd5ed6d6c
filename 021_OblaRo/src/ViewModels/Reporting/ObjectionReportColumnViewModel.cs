/*
 * Backs the editing of one column of an objection report: the transcript highlighters the user can
 * tick, the links to the column it objects or responds to, and file paths chosen through an
 * open-file dialog. OnInitialize fills the highlighter choices from the transcript toolkit. For a
 * designations column it then restores saved picks or proposes a default run that follows on from
 * earlier columns of the owning report. Validate checks the column, shows a warning for only the
 * first problem it meets, and returns false. Placeholder columns pass every check.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Reporting;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IObjectionReportColumnViewModel))]
public class ObjectionReportColumnViewModel : ItemViewModel<ObjectionReportColumn>, IObjectionReportColumnViewModel
{
    /// <summary>
    /// Both links stay null until something assigns them, and Validate treats null as a missing
    /// link.
    /// </summary>
    private DesignationsColumn? _objectedTo;
    private ObjectionsColumn?   _respondedTo;

    public ObjectionReportColumnViewModel(
        ObjectionReportColumn     item,
        ITranscriptToolkit        transcriptToolkit,
        IObjectionReportViewModel owner,
        IViewModelContext         viewModelContext
    ) : base(item, viewModelContext)
    {
        Owner             = owner;
        TranscriptToolkit = transcriptToolkit;
        this.SetViewSynchronizationEnabled<Option<Highlighter>>(Highlighters, true);
    }

    /// <summary>
    /// OnInitialize indexes this list with positions taken from the toolkit's highlighter list, so
    /// the two are expected to line up.
    /// </summary>
    public Options<Highlighter> Highlighters { get; } = new();

    private ITranscriptToolkit TranscriptToolkit { get; }

    public IObjectionReportViewModel Owner { get; }

    /// <summary>
    /// Validate requires this on every non-placeholder objections column.
    /// </summary>
    public DesignationsColumn? ObjectedTo
    {
        get => _objectedTo;
        set => Notifier.SetProperty(ref _objectedTo, value);
    }

    /// <summary>
    /// Validate requires this on every non-placeholder responses or rulings column.
    /// </summary>
    public ObjectionsColumn? RespondedTo
    {
        get => _respondedTo;
        set => Notifier.SetProperty(ref _respondedTo, value);
    }

    /// <summary>
    /// Only file-backed column kinds react; any other kind falls through the switch and nothing
    /// happens. Each branch opens the dialog at the current path and leaves the path unchanged on
    /// cancel. On accept it stores the first returned path, or null if none came back.
    /// </summary>
    public async Task BrowseForFile()
    {
        switch (Item)
        {
            case CountersColumn counters:
            {
                var result = await NavigationService.ShowOpenFileDialog(FileFilter.TextFiles, counters.FilePath, "Choose Counters File");
                if (!result.Result)
                {
                    return;
                }

                counters.FilePath = result.Paths.FirstOrDefault();
                break;
            }

            case ObjectionsColumn objections:
            {
                var result = await NavigationService.ShowOpenFileDialog(FileFilter.TextFiles, objections.FilePath, "Choose Objections File");
                if (!result.Result)
                {
                    return;
                }

                objections.FilePath = result.Paths.FirstOrDefault();
                break;
            }

            case ResponsesColumn responses:
            {
                var result = await NavigationService.ShowOpenFileDialog(FileFilter.TextFiles, responses.FilePath, "Choose Responses File");
                if (!result.Result)
                {
                    return;
                }

                responses.FilePath = result.Paths.FirstOrDefault();
                break;
            }

            case RulingsColumn rulings:
            {
                var result = await NavigationService.ShowOpenFileDialog(FileFilter.TextFiles, rulings.FilePath, "Choose Rulings File");
                if (!result.Result)
                {
                    return;
                }

                rulings.FilePath = result.Paths.FirstOrDefault();
                break;
            }
        }
    }

    /// <summary>
    /// Cases are tested top to bottom, so a bad file is reported before a missing link. Example: a
    /// non-placeholder responses column with no file and no link gets only the file warning.
    /// </summary>
    public async Task<bool> Validate()
    {
        // Snapshot of the ticked options, used only by the designations rule.
        var selectedHighlighters = Highlighters.Where(h => h.IsSelected).ToReadOnly();

        var isPlaceholder = Item.IsPlaceholder;
        switch (Item)
        {
            case DesignationsColumn when !isPlaceholder && selectedHighlighters.Count == 0:
                await NavigationService.ShowWarningDialog("Please select one or more highlighters to include in each designation column.", "Error");
                return false;

            case ObjectionsColumn objections when !isPlaceholder && !OblaRoContext.FileManager.IsFile(objections.FilePath):
                await NavigationService.ShowWarningDialog("Please choose a valid objections file for each objection column.", "Error");
                return false;

            case ResponsesColumn responses when !isPlaceholder && !OblaRoContext.FileManager.IsFile(responses.FilePath):
                await NavigationService.ShowWarningDialog("Please choose a valid responses file for each response column.", "Error");
                return false;

            case RulingsColumn rulings when !isPlaceholder && !OblaRoContext.FileManager.IsFile(rulings.FilePath):
                await NavigationService.ShowWarningDialog("Please choose a valid rulings file for each rulings column.", "Error");
                return false;

            // These three cases share one warning and are reached only after the file checks above
            // have passed.
            case ObjectionsColumn when !isPlaceholder && ObjectedTo is null:
            case ResponsesColumn when !isPlaceholder && RespondedTo is null:
            case RulingsColumn when !isPlaceholder && RespondedTo is null:
                await NavigationService.ShowWarningDialog("Please choose an \"Objected To\" designation column for each objection column.", "Error");
                return false;
        }

        return true;
    }

    protected override async Task OnInitialize()
    {
        await base.OnInitialize();
        var transcriptHighlighters = TranscriptToolkit.Highlighters;
        // With no transcript highlighters the list stays empty and nothing is ticked, so a
        // non-placeholder designations column will then fail Validate.
        if (transcriptHighlighters.Count == 0)
        {
            return;
        }
        Highlighters.SetItems(transcriptHighlighters.SelectToReadOnly(h => Option.Create(h.DisplayName, h)));

        switch (Item)
        {
            case DesignationsColumn designationsColumn:
                // Saved ids win: each is matched against the options, and ids with no matching
                // highlighter are ignored.
                if (designationsColumn.HighlighterIds.Count > 0)
                {
                    foreach (var id in designationsColumn.HighlighterIds)
                    {
                        var highlighter = Highlighters.FirstOrDefault(i => i.Value.Id == id);
                        if (highlighter != null)
                        {
                            highlighter.IsSelected = true;
                        }
                    }
                }
                else
                {
                    // Defaults used when no earlier designations column exists: tick the first two
                    // highlighters.
                    var nextHighlighters     = 2;
                    var nextHighlighterIndex = 0;
                    var columns              = Owner.Columns.ReadOnly;
                    // A column not yet in the owner's list is treated as appended at the end, so
                    // every existing column counts as earlier.
                    var columnIndex          = columns.IndexOf(this);
                    if (columnIndex < 0)
                    {
                        columnIndex = columns.Count;
                    }

                    var designationColumn = columns.Take(columnIndex)
                        .LastOrDefault(static c => c.Item is DesignationsColumn);
                    if (designationColumn != null)
                    {
                        // Reuse the earlier designations column's selection size; if it had none
                        // ticked, nothing is ticked here.
                        nextHighlighters = designationColumn.Highlighters.Count(static h => h.IsSelected);
                        // Takes the largest id among the last ticked option of each earlier column
                        // of any kind, with 0 for columns with none. This is the highest id value,
                        // not the highlighter furthest along the list.
                        var lastId = columns.Take(columnIndex)
                            .Select(static c => c.Highlighters.LastOrDefault(static h => h.IsSelected)?.Value.Id ?? 0)
                            .DefaultIfEmpty(0)
                            .Max();
                        var lastHighlighter = transcriptHighlighters.LastOrDefault(h => h.Id == lastId);
                        if (lastHighlighter != null)
                        {
                            // Start just after that highlighter, wrapping to the first when it was
                            // the last. Example: ids 1 to 5 in order, earlier column ticked 4 and
                            // 5: id 5 sits at index 4, start becomes 5 and wraps to 0, so indexes
                            // 0 and 1 are ticked.
                            nextHighlighterIndex = transcriptHighlighters.IndexOf(lastHighlighter) + 1;
                            if (nextHighlighterIndex == transcriptHighlighters.Count)
                            {
                                nextHighlighterIndex = 0;
                            }
                        }
                    }

                    // The run is clipped at the end of the list rather than wrapping. Example:
                    // five highlighters, start 4 and count 2 give end 5, so only index 4 is
                    // ticked.
                    var end = Math.Min(nextHighlighterIndex + nextHighlighters, Highlighters.Count);
                    for (var i = nextHighlighterIndex; i < end; i++)
                    {
                        Highlighters[i].IsSelected = true;
                    }
                }

                break;
        }
    }
}
