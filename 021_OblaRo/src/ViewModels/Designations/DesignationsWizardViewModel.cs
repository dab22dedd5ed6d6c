/*
 * Backs an editor in which designation lists are written as lines: list headers, transcript
 * (deposition) lines, highlighter lines and page/line ranges, each held by a line view model made
 * through the injected factory. Operations that read the text first call RequestLines, which
 * raises LinesRequested so the view can push its current text and then repoints lines onto
 * registered script records. Validation, tree building, sorting, overlap removal and merging then
 * work from Lines through TreeModel and TranscriptToolkit, and where they rewrite the text they
 * regenerate lines from scripts with CreateLines. Saving is split: ValidateYesResult checks the
 * lines and confirms replacements, and OnYesResult rebuilds the scripts in a read-write repository
 * and commits them. The caret offset in InsertionIndex is mapped to a line on the assumption that
 * each line costs its text length plus four characters, and InsertLines uses the same width to
 * move the caret past inserted text.
 */
using System.Text;
using OblaRo.Comparers;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.IO.Import;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Designations Wizard view model.
/// </summary>
/// <seealso cref="DialogViewModel" />
/// <seealso cref="IDesignationsWizardViewModel" />
[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IDesignationsWizardViewModel) })]
public class DesignationsWizardViewModel : CaseScopedDialogViewModel, IDesignationsWizardViewModel
{
    // Creates the record-editing dialog that AddNewScript uses to collect the id and name of a new
    // list.
    private readonly Func<ICaseContext, IEditRecordViewModel> _editRecordModelFactory;
    // Every CreateLine overload calls this with the case context and this view model, so each line
    // knows its owning wizard.
    private readonly Func<ICaseContext, IDesignationsWizardViewModel, IDesignationsWizardLineViewModel> _lineModelFactory;
    private bool _isSaving;
    // A counter rather than a flag: AddScripts and BuildTreeInternal each add one and remove one
    // in a finally block, so IsLoading stays true until the last overlapping operation ends.
    private int _loadCount;
    private IReadOnlyArray<RecordOption<Highlighter>> _highlighterOptions = ReadOnlyArray<RecordOption<Highlighter>>.Empty;
    private IReadOnlyArray<RecordOption<DesignationScript>> _scriptOptions = ReadOnlyArray<RecordOption<DesignationScript>>.Empty;
    private IReadOnlyArray<RecordOption<DesignationScript>> _allScriptOptions = ReadOnlyArray<RecordOption<DesignationScript>>.Empty;
    private IReadOnlyArray<RecordOption<Deposition>> _allDepositionOptions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
    private IReadOnlyArray<RecordOption<Deposition>> _depositionOptions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
    private IReadOnlyArray<Highlighter> _highlighters = ReadOnlyArray<Highlighter>.Empty;
    private IReadOnlyArray<Deposition> _depositions = ReadOnlyArray<Deposition>.Empty;
    private bool _isBuildingTree;
    private bool _autoUpdate;
    private bool _backUpBeforeUpdate;
    private string _parsedTextError;
    private string _parsedTextWarning;
    private bool _isInsertionAtEndOfLine;
    private int _insertionIndex;
    private int _currentLineIndex;
    private Highlighter _currentLineHighlighter;
    private string _depositionFilter;
    // Script records handed to lines through CreateLine(DesignationScript), holding at most one
    // entry per barcode-equal id (the latest registered). RestoreScripts uses it to repoint lines
    // whose record was swapped out, and both methods lock on it.
    private readonly List<DesignationScript> _scripts = [];
    private string _scriptFilter;
    private bool _showInstructions;
    private bool _suppressInstructions;
    private bool _showWarnings;
    private List<string> _problemLines;
    // The highlighter id and transcript id that each designation line resolved to at the last
    // fully valid validation. It is keyed by line instance (reference equality), so two lines with
    // equal text still get separate entries; the next valid pass compares against it to report
    // moved designations.
    private Dictionary<IDesignationsWizardLineViewModel, (int HighlighterId, string DepositionId)> _rangeScope = new(ReferenceEqualityComparer.Instance);
    // Guards the compare-and-swap of _rangeScope in UpdateEffectiveScope.
    private readonly object _scopeLock = new();
    private List<DesignationScene> DeletedScenes { get; } = [];
    // Ids of media records of audio, video, image and text types, loaded by RefreshContent.
    public IReadOnlyArray<string> NonScriptIds { get; set; } = ReadOnlyArray<string>.Empty;

    public ImportCommandParameter ImportTranscriptsCommandParameter { get; } = new()
    { Format = ImportFormat.Transcripts };

    // One tab-separated "Line n, text, message" entry per error or warning, rebuilt by every
    // ValidateLines call and copied out by CopyWarningsErrorsToClipboard.
    public List<string> ProblemLines { get; } = [];

    public DesignationsWizardViewModel(ICaseContext caseContext,
        Func<ICaseContext, IDesignationsWizardViewModel, IDesignationsWizardLineViewModel> lineModelFactory,
        Func<ICaseContext, IEditRecordViewModel> editRecordModelFactory,
        IDesignationsTreeViewModel treeModel,
        ITranscriptToolkit transcriptToolkit,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        _editRecordModelFactory = editRecordModelFactory;
        _lineModelFactory = lineModelFactory;
        TreeModel = treeModel;
        TranscriptToolkit = transcriptToolkit;
        DisplayName = "Designation Wizard";
        DeletedScenes.Clear();
        // Instructions start visible; almost every editing action sets this back to false.
        ShowInstructions = true;
        ShowWarnings = false;
        _problemLines = [];
        var lines = new ObservableList<IDesignationsWizardLineViewModel>();
        // The list is registered for view synchronization before it is exposed as Lines, so every
        // later change goes through the synchronized list.
        this.SetViewSynchronizationEnabled(lines, true);
        Lines = lines;
    }


    // Pulls the current text, builds scripts from it, validates, confirms that every line was
    // placed, then replaces the whole editor content with the sorted lines. When the lines produce
    // no scripts it returns silently before validation runs.
    public async Task SortScenes(bool byDeposition, bool byHighlighter, bool byPageLine)
    {
        RequestLines();
        var allLines = Lines.ReadOnly;

        DesignationTreeBuild build;
        using (var repo = await CaseContext.Repository.OpenRead())
            build = await TreeModel.CreateTreeItemsWithSources(allLines, repo);

        if (build.Scripts.Count == 0) return;
        
        // Auto-update is suppressed so that validating here does not also schedule a throttled
        // preview rebuild while the lines are about to be replaced.
        if (!ValidateLines(true))
            return;
        
        if (!await ConfirmAllLinesPlaced(build, "The lines were not sorted"))
            return;

        // Stays null unless sorting by deposition; SortLines receives the null and the toolkit is
        // only queried when the order is needed.
        Dictionary<IScriptRecord, List<Deposition>>? orders = null;
        if (byDeposition)
            orders = await TranscriptToolkit.GetDepositionOrder(build.Scripts, CaseContext);

        // Take what's currently in the editor, sort it, re-serialize, and throw it back in the editor.
        var sorted = DesignationWizardHelperExtensions.SortLines(build, allLines, orders,
            byHighlighter, byPageLine, TranscriptToolkit.Highlighters,
            CreateLine, CreateLine);

        // Clear runs before SetItems, so the list is empty for a moment between the two calls.
        Lines.Clear();
        Lines.SetItems(sorted.AsReadOnlyArray());
    }

    // Null filters make the property setters restore the full option lists.
    public void ResetFilters()
    {
        DepositionFilter = null;
        ScriptFilter = null;
    }

    // Builds scripts from the current lines, asks the toolkit to strip overlapping ranges, then
    // regenerates the editor text from the returned scripts. A cancelled toolkit call is swallowed
    // and leaves Lines unchanged.
    public async Task RemoveOverlaps()
    {
        ShowInstructions = false;
        RequestLines();

        DesignationTreeBuild tree;
        using (var repo = await CaseContext.Repository.OpenRead())
            tree = await TreeModel.CreateTreeItemsWithSources(Lines.ReadOnly, repo);

        if (!await ConfirmAllLinesPlaced(tree, "Overlaps were not removed"))
            return;

        try
        {
            var scripts = tree.Scripts;

            var deOverlapped = await TranscriptToolkit.RemoveDesignationOverlaps(scripts, false, CaseContext);

            List<IDesignationsWizardLineViewModel> lines = [];
            // A fresh read context is opened here because the one used to build the tree was
            // disposed at the end of its using statement.
            using (var repo = await CaseContext.Repository.OpenRead())
            {
                // Only DesignationScript results become lines; any other record type in the result
                // is ignored.
                foreach (var star in deOverlapped.OfType<DesignationScript>())
                    lines.AddRange(await CreateLines(star, repo));
            }

            Lines.SetItems(lines.AsReadOnlyArray());
        }
        catch (OperationCanceledException)
        {
        }
    }

    // Detects a merge by comparing each script's scene count before and after the toolkit call;
    // for example, five scenes of which two adjacent page ranges are joined leave four, which sets
    // didMerge. The editor text is regenerated only when at least one script shrank.
    public async Task MergePageToPage()
    {
        ShowInstructions = false;
        RequestLines();

        DesignationTreeBuild tree;
        using (var repo = await CaseContext.Repository.OpenRead())
            tree = await TreeModel.CreateTreeItemsWithSources(Lines.ReadOnly, repo);

        if (!await ConfirmAllLinesPlaced(tree, "Designations were not merged"))
            return;

        var scripts = tree.Scripts;
        var didMerge = false;

        // Scene children must be loaded before the counts and the merge can see them.
        using (var repo = await CaseContext.Repository.OpenRead())
            await repo.LoadChildren(scripts);

        foreach (var script in scripts)
        {
            var sceneCount = script.ChildCount;
            await TranscriptToolkit.MergePageToPage(script.Children.ReadOnly, false, CaseContext);

            if (sceneCount != script.ChildCount) didMerge = true;
        }

        if (!didMerge)
            return;

        List<IDesignationsWizardLineViewModel> lines = [];
        using (var repo = await CaseContext.Repository.OpenRead())
        {
            foreach (var script in scripts)
                lines.AddRange(await CreateLines(script, repo));
        }


        Lines.SetItems(lines.AsReadOnlyArray());
    }

    // Wraps raw text in a line view model; ShowInstructions is cleared both before and after the
    // factory call.
    public IDesignationsWizardLineViewModel CreateLine(string text)
    {
        ShowInstructions = false;
        var line = _lineModelFactory.Invoke(CaseContext, this);
        line.Text = text;
        ShowInstructions = false;
        return line;
    }

    // Registers the script in _scripts, dropping any earlier entry that is the same object or has
    // a barcode-equal id, so RestoreScripts always finds the most recent record for an id.
    public IDesignationsWizardLineViewModel CreateLine(DesignationScript script)
    {
        ShowInstructions = false;
        var line = _lineModelFactory.Invoke(CaseContext, this);
        line.SetAsScript(script);
        lock (_scripts)
        {
            _scripts.RemoveAll(s => ReferenceEquals(s, script) || BarcodeComparer.Default.Equals(s.Id, script.Id));
            _scripts.Add(script);
        }
        return line;
    }

    // Runs after the view has pushed its text, when a line may hold a script record that is not in
    // _scripts. For each such line it takes the latest registered script with the same barcode id
    // that no other line already holds. For example, _scripts holds record A with id "X" while a
    // line holds a new record B with id "X": A gains B's id and name and the line is repointed to
    // A.
    private void RestoreScripts()
    {
        lock (_scripts)
        {
            if (_scripts.Count == 0)
            {
                return;
            }

            var lines = Lines.ReadOnly;

            // Reference equality, so distinct records with equal ids are tracked separately and
            // one replacement is never given to two lines.
            var held = new HashSet<DesignationScript>(ReferenceEqualityComparer.Instance);
            foreach (IDesignationsWizardLineViewModel line in lines)
            {
                if (line.ScriptRecord is { } record)
                {
                    held.Add(record);
                }
            }

            foreach (IDesignationsWizardLineViewModel line in lines)
            {
                // Lines already pointing at a registered record need no repair.
                if (line.ScriptRecord is not { } record || _scripts.Contains(record))
                {
                    continue;
                }

                var replacement = _scripts.LastOrDefault(
                    s => !held.Contains(s) && BarcodeComparer.Default.Equals(s.Id, record.Id));

                if (replacement is null)
                {
                    continue;
                }

                // Carry the new name and id across, then repoint the view model onto the
                // live record.
                replacement.Id = record.Id;
                replacement.Name = record.Name;
                line.ReplaceScript(replacement);
                held.Add(replacement);
            }
        }
    }

    public IDesignationsWizardLineViewModel CreateLine(Highlighter highlighter)
    {
        ShowInstructions = false;
        var line = _lineModelFactory.Invoke(CaseContext, this);
        line.SetAsHighlighter(highlighter);
        return line;
    }

    public IDesignationsWizardLineViewModel CreateLine(Deposition deposition)
    {
        ShowInstructions = false;
        var line = _lineModelFactory.Invoke(CaseContext, this);
        line.SetAsDeposition(deposition);
        return line;
    }

    public IDesignationsWizardLineViewModel CreateLine(Designation designation)
    {
        ShowInstructions = false;
        var line = _lineModelFactory.Invoke(CaseContext, this);
        line.SetAsDesignation(designation);
        return line;
    }

    // Emits the script header line, then for each scene whose attachment is a Designation with a
    // grandparent deposition: a deposition line when the deposition changes (by AutoId), a
    // highlighter line when the highlighter id changes, then the designation line. Scenes [D1/H2,
    // D1/H2, D1/H3, D2/H3] give: script, D1, H2, range, range, H3, range, D2, range. A deposition
    // change does not repeat the highlighter line.
    public async Task<IReadOnlyArray<IDesignationsWizardLineViewModel>> CreateLines(DesignationScript script, IRepositoryReadContext repo)
    {
        ShowInstructions = false;
        DesignationSerializerOptions.Friendly.LineSuffix = String.Empty;
        var lines = new List<IDesignationsWizardLineViewModel>();
        var scenes = await script.GetChildren(repo);
        var highlighters = TranscriptToolkit.Highlighters;

        Deposition? currentDeposition = null;
        Highlighter? taggedHighlighter = null;
        
        lines.Add(CreateLine(script));
        foreach (var scene in scenes)
        {
            var designation = scene.Attachment as Designation;
            if (designation?.Parent?.Parent is { } deposition && script is not null)
            {
                // A designation without a limit gets id -1, which then has to match a known
                // highlighter or the guard below fails.
                var highlighterId = designation.Limit?.HighlighterId ?? -1;
                if (deposition.AutoId != currentDeposition?.AutoId)
                {
                    // Deposition children are loaded before the deposition line is created from
                    // the record.
                    await deposition.LoadChildren(repo);
                    currentDeposition = deposition;
                    lines.Add(CreateLine(deposition));
                }

                if (highlighterId != taggedHighlighter?.Id)
                {
                    taggedHighlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);
                    Guard.IsNotNull(taggedHighlighter);
                    // The highlighter line is created from serialized text, not with
                    // SetAsHighlighter, so it goes through the same path as typed text.
                    lines.Add(CreateLine(DesignationSerializer.SerializeHighlighterId(highlighterId)));
                }

                lines.Add(CreateLine(designation));
            }
        }
        return lines.AsReadOnlyArray();
    }

    // Raised so the view can copy its current editor text into Lines before an operation reads
    // them.
    public event EventHandler? LinesRequested;

    // The order matters: the view refreshes the lines first, then RestoreScripts repoints any
    // rebuilt script records onto registered ones. Every operation that reads Lines calls this
    // first.
    protected void RequestLines()
    {
        LinesRequested?.Invoke(this, EventArgs.Empty);
        RestoreScripts();
    }

    public bool ValidateLines() => ValidateLines(suppressAutoUpdate: false);
    // Numbers lines from 1; a single line can add both an error entry and a warning entry. Errors
    // make the result false and clear the warning text; warnings alone still return true.
    public bool ValidateLines(bool suppressAutoUpdate)
    {
        var errors = 0;
        var warnings = 0;
        RestoreScripts();
        var lines = Lines.ReadOnly;

        ProblemLines.Clear();

        // Instructions are hidden once any line exists; this method never shows them again.
        if (lines.Any())
            ShowInstructions = false;

        var i = 0;
        foreach (var line in lines)
        {
            i++;
            if (!line.Validate())
            {
                errors++;
                var error = $"Line {i}\t{line.Text}\tError: {line.Error}";
                ProblemLines.Add(error);
            }
            if (line.HasWarning)
            {
                warnings++;
                var warning = $"Line {i}\t{line.Text}\tWarning: {line.Warning}";
                ProblemLines.Add(warning);
            }
        }

        // Resolve each designation line's effective highlighter/transcript from the nearest
        // preceding H/D line (or the default highlighter).
        UpdateEffectiveScope(lines, isValid: errors == 0);

        if (errors > 0)
        {
            ParsedTextWarning = null;
            ParsedTextError = "The highlighted lines above contain errors.";
            ShowWarnings = true;
            return false;
        }
        
        if (warnings > 0)
        {
            ParsedTextWarning = "The highlighted lines above contain warnings.";
            ShowWarnings = true;
        }
        else
        {
            ParsedTextWarning = null;
            ShowWarnings = false;
        }

        ParsedTextError = null;

        if (AutoUpdate && !suppressAutoUpdate)
        {
            // Asks for a throttled preview rebuild with a 500 ms interval, only when auto-update
            // is on and the caller did not suppress it.
            Notifier.InvokeThrottled(BuildTreeForAutoUpdate, 500, true);
        }

        return true;
    }

    /// <summary>
    /// Walks the lines top-to-bottom assigning each designation the highlighter (and transcript)
    /// of the nearest preceding H/D line, computes the H/D-only effective highlighter for the
    /// other lines, and notifies the user when a validation moves designations to another
    /// highlighter or transcript.
    /// </summary>
    private void UpdateEffectiveScope(IReadOnlyArray<IDesignationsWizardLineViewModel> lines, bool isValid)
    {
        // The scan starts from the toolkit's default highlighter and no transcript, so
        // designations before any H line use the default, and designations before any D line have
        // a null transcript.
        Highlighter? currentHighlighter = TreeModel.TranscriptToolkit?.DefaultHighlighter;
        Deposition? currentDeposition = null;
        List<(IDesignationsWizardLineViewModel Line, Highlighter Highlighter, Deposition? Deposition)> designations = [];

        foreach (var line in lines)
        {
            if (line.IsHighlighter) currentHighlighter = line.Highlighter;
            else if (line.IsDeposition) currentDeposition = line.Deposition;

            var isDesignation = line.IsDesignation;
            // Highlighter lines also get an effective highlighter so the view can show it;
            // deposition and script lines get none.
            line.EffectiveHighlighter = isDesignation || line.IsHighlighter ? currentHighlighter : null;
            line.EffectiveDeposition = isDesignation ? currentDeposition : null;

            // A designation is only tracked when a highlighter resolved, so with no default and no
            // preceding H line it drops out of change tracking.
            if (isDesignation && currentHighlighter is { } highlighter)
                designations.Add((line, highlighter, currentDeposition));
        }

        // Only notify when every line is valid.
        if (!isValid) return;

        var currentScope = new Dictionary<IDesignationsWizardLineViewModel, (int HighlighterId, string DepositionId)>(
            ReferenceEqualityComparer.Instance);
        var highlighterChanges = 0;
        var transcriptChanges = 0;
        Highlighter? firstHighlighter = null;
        Deposition? firstDeposition = null;
        var highlighterDifferences = true; // every highlighter change maps to the same target highlighter
        var transcriptDifferences = true; // every transcript change maps to the same target transcript

        lock (_scopeLock)
        {
            foreach (var (line, highlighter, deposition) in designations)
            {
                // Recorded even for lines with no earlier entry, so they have a baseline at the
                // next valid validation.
                currentScope[line] = (highlighter.Id, deposition?.Id);

                // Lines that are new since the last valid pass are not counted as changes.
                if (!_rangeScope.TryGetValue(line, out var previous))
                    continue;

                if (previous.HighlighterId != highlighter.Id)
                {
                    highlighterChanges++;
                    highlighterDifferences &= firstHighlighter is null || firstHighlighter.Id == highlighter.Id;
                    firstHighlighter ??= highlighter;
                }

                // Only judge a transcript change when both the previous and the new engaged
                // transcripts are known.
                if (deposition is not null && previous.DepositionId is not null &&
                    !BarcodeComparer.Default.Equals(previous.DepositionId, deposition.Id))
                {
                    transcriptChanges++;
                    transcriptDifferences &= firstDeposition is null || BarcodeComparer.Default.Equals(firstDeposition.Id, deposition.Id);
                    firstDeposition ??= deposition;
                }
            }

            // The baseline is only replaced on valid passes, so edits made while lines had errors
            // are compared against the last valid state; lines since deleted drop out here.
            _rangeScope = currentScope;
        }

        List<string> parts = [];
        if (highlighterChanges > 0)
        {
            var description = string.IsNullOrWhiteSpace(firstHighlighter!.Description)
                ? $"{firstHighlighter.Id}"
                : $"{firstHighlighter.Id} ({firstHighlighter.Description})";
            // For example, three designations moving from highlighter 2 to 5 give "3 designations
            // now use highlighter 5 (description)", while one moving to 5 and another to 6 give "2
            // designations changed highlighter".
            parts.Add(highlighterDifferences
                ? $"{Count(highlighterChanges)} now {(highlighterChanges == 1 ? "uses" : "use")} highlighter {description}"
                : Count(highlighterChanges) + " changed highlighter");
        }

        if (transcriptChanges > 0)
        {
            var transcript = string.IsNullOrWhiteSpace(firstDeposition!.Name)
                ? firstDeposition.Id
                : firstDeposition.Name;
            parts.Add(transcriptDifferences
                ? $"{Count(transcriptChanges)} {(transcriptChanges == 1 ? "is" : "are")} now on transcript {transcript}"
                : Count(transcriptChanges) + " changed transcript");
        }

        if (parts.Count > 0)
            this.ViewModelContext.AppMessenger.Notify(
                "Designation Wizard: " + parts.Join("; ") + ".",
                5000);

        static string Count(int designations) => designations == 1 ? "1 designation" : $"{designations} designations";
    }

    // Skips the rebuild when any line has an error at the moment the throttled call runs, because
    // edits may have followed the validation that scheduled it.
    protected Task BuildTreeForAutoUpdate() => Lines.ReadOnly.Any(l => l.HasError) ? Task.CompletedTask : BuildTreeInternal();

    // Returns true when every line was placed into a list. Otherwise it revalidates with
    // auto-update suppressed so the bad lines are highlighted, shows a warning naming the unplaced
    // lines, and returns false so the caller stops.
    private async Task<bool> ConfirmAllLinesPlaced(DesignationTreeBuild build, string whatDidNotHappen)
    {
        if (build.UnplacedLines.Count == 0)
            return true;

        ValidateLines(suppressAutoUpdate: true);
        var message = whatDidNotHappen + " because these lines could not be added to a designation list:" + Str.Nl2 +
            build.UnplacedLines.Select(l => l.Text).Join(Str.Nl, 10) + Str.Nl2 +
            "Correct any lines highlighted in red. Otherwise check that the transcript is available and that its video segments are synced, then try again.";
        await NavigationService.ShowWarningDialog(message);
        return false;
    }

    // Inserting the line moves InsertionIndex, which recomputes CurrentLineIndex, so the
    // highlighter shown for the cursor is looked up only after the insert.
    public void SetHighlighter(Highlighter highlighter)
    {
        ShowInstructions = false;
        var line = CreateLine(highlighter);
        InsertLine(line);

        var lineIndex = CurrentLineIndex;

        CurrentLineHighlighter = FindHighlighterAtLine(lineIndex);
    }

    // Children are loaded before the line is built from the deposition record.
    public async Task SetDeposition(Deposition deposition)
    {
        ShowInstructions = false;
        using(var repo = await CaseContext.Repository.OpenRead())
            await deposition.LoadChildren(repo);
        var line = CreateLine(deposition);
        InsertLine(line);
    }

    // Inserts the whole block, header plus every deposition, highlighter and range line, at the
    // cursor in one step.
    public async Task SetScript(DesignationScript script)
    {
        ShowInstructions = false;

        IReadOnlyArray<IDesignationsWizardLineViewModel> newLines;
        using (var repo = await CaseContext.Repository.OpenRead())
            newLines = await CreateLines(script, repo);

        InsertLines(newLines);
    }

    // Each chosen file is trimmed and appended with a newline, and the result is split on any of
    // the three line endings, so mixed endings each yield separate lines. StringSplitOptions.None
    // keeps empty lines, including one empty entry after the final AppendLine.
    public async Task AddImportedScript()
    {
        ShowInstructions = false;
        FileFilterList files = [new("Text Files", [".txt"])];
        var picked = await NavigationService.ShowOpenFileDialog(files, title: "Import Designations", allowMultiple: true);

        if (!picked.Result)
            return;

        var builder = new StringBuilder();
        foreach (var path in picked.Paths)
            builder.AppendLine(File.ReadAllText(path).Trim());
        var lines = builder.ToString().Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).AsReadOnlyArray();
        InsertLines(lines);
    }

    // Creates an empty record and lets the dialog collect its id and name. Ids of scripts already
    // in the editor are disallowed, while name conflicts are allowed; the script is added only
    // when the dialog returns Yes.
    public async Task AddNewScript()
    {
        var db = CaseContext.Repository;
        var script = db.CreateRecord<DesignationScript>();
        script.Id = "";
        script.Name = "";
        var dialog = _editRecordModelFactory.Invoke(CaseContext);
        dialog.Record = script;
        dialog.IsNameConflictAllowed = true;
        dialog.IsNameRequired = true;

        if (Lines.Any())
        {
            // We need to do this because the tree isn't updated at the same time as the text.
            List<string> names = [];
            List<string> ids = [];
            var lines = Lines.ReadOnly;
            foreach (var line in lines)
            {
                if (line.ScriptRecord is { Id: { } id })
                    ids.Add(id);
            }

            dialog.DisallowedIds = ids.AsReadOnlyArray();
            dialog.DisallowedNames = names.AsReadOnlyArray();
        }

        var result = await dialog.ShowDialog();
        if (result != DialogResult.Yes)
            return;
        
        ShowInstructions = false;

        await SetScript(script);
    }

    // Copies the messages gathered by the last ValidateLines call, one per line.
    public async Task CopyWarningsErrorsToClipboard()
    {
        var errors = ProblemLines.ToReadOnly().Join(Str.Nl);
        await this.ViewModelContext.Clipboard.Set(errors);
        this.ViewModelContext.AppMessenger.Notify("Copied messages to clipboard.");
    }

    // Holds LoadCount for the whole batch so IsLoading and CanSave stay set until every script has
    // been added in turn.
    public async Task AddScripts(IReadOnlyArray<DesignationScript> scripts)
    {
        ShowInstructions = false;
        SuppressInstructions = true;
        try
        {
            LoadCount++;

            foreach (var script in scripts)
                await AddScript(script);
        }
        finally
        {
            LoadCount--;
        }
    }

    // Adds a deep copy of an existing list rather than the record itself. When the toolkit reports
    // the id as taken, the user can cancel or take a new id and a derived name. Designations get
    // DisplayOrder and BarcodeId reset to 0, keep their original parent, and receive cloned links,
    // and each scene is reparented to the cloned script.
    public async Task AddScript(DesignationScript script)
    {
        ShowInstructions = false;
        SuppressInstructions = true;
        PerformanceTimer.StartNew();
        using (var repo = await CaseContext.Repository.OpenRead())
        {
            var child = await script.GetChildren(repo);
            var childDesignations = child.Select(s => s.Attachment as Designation).WhereNotNull().ToReadOnly();
            // Designation children (the links cloned below) must be loaded before the clone, or
            // the copies would carry no links.
            await repo.LoadChildren(childDesignations);
        }
 
        var availableId = await TranscriptToolkit.GetAvailableDesignationScriptId(script.Id, true);
        var pendingName = script.Name;
        // A returned id that differs from the script's own id means the id is already taken.
        if (availableId != script.Id)
        {
            MessageBoxConfig message = MessageBox.WarningWithCancel(
                $"The list '{script.Id}' has already been added for updating.{Str.Nl2}" +
                $"Would you like to add a duplicate copy of this list using a new ID and name?",
                "ID Conflict",
                "Yes, Add a Copy",
                "No, Go Back");

            if (await NavigationService.ShowMessageDialog(message) != DialogResult.Yes)
                return;
            
            availableId = await TranscriptToolkit.GetAvailableDesignationScriptId(script.Id, false);
            if (!string.IsNullOrWhiteSpace(pendingName))
            {
                pendingName = BarcodeHelper.GetFirstAvailableId(pendingName, script.Name.AsReadOnlyArrayOfWhereNotNull());
            }
        }

        // Clones are what get edited and saved, so the loaded script record itself is left
        // unchanged.
        var starClone = script.Clone(deepCopy: true);
        starClone.Id = availableId;
        starClone.Name = pendingName;

        IReadOnlyArray<DesignationScene> cloneScenes;
        using (var repo = await CaseContext.Repository.OpenRead())
        {
            var scenes = await script.GetChildren(repo);
            cloneScenes = scenes.SelectToArray(c => c.Clone(deepCopy: true)).AsReadOnlyArray();
        }

        foreach (var scene in cloneScenes)
        {
            if (scene.Attachment is Designation designation)
            {
                IReadOnlyArray<Link> links = ReadOnlyArray<Link>.Empty;
                if (designation.ChildCount > 0)
                    links = designation.Children.SelectToArray(c => c.Clone(deepCopy: true)).AsReadOnlyArray();

                var clonedDesignation = designation.Clone(deepCopy: true);
                clonedDesignation.DisplayOrder = 0;
                clonedDesignation.BarcodeId = 0;
                clonedDesignation.Parent = designation.Parent;
                clonedDesignation.Children.SetItems(links);

                scene.Parent = starClone;
                scene.Attachment = clonedDesignation;
            }
        }

        starClone.Children.SetItems(cloneScenes);

        await SetScript(starClone);
    }

    // The user-triggered preview: unlike the auto-update path, errors raise a warning dialog
    // instead of being skipped silently.
    public async Task BuildTree()
    {
        RequestLines();

        if (!ValidateLines())
        {
            var message = "Some lines have errors that must be corrected before previewing." + Str.Nl2 +
                "Please review the lines highlighted in red for invalid transcript or highlighter IDs, and clarify any highlighted page/line ranges.";
            await NavigationService.ShowWarningDialog(message);
            return;
        }

        await BuildTreeInternal();
    }

    // Runs at most one build at a time: the unlocked check is a quick exit and the locked
    // check-and-set closes the race. A request that arrives during a build is dropped, not queued.
    // A flag is used because C# does not allow await inside a lock body.
    protected async Task BuildTreeInternal()
    {
        if (_isBuildingTree)
            return;

        lock (SyncLock)
        {
            if (_isBuildingTree)
                return;
            _isBuildingTree = true;
        }

        try
        {
            LoadCount++;
            TreeModel.TreeItems.ClearAll();
            // The tree is cleared and the short delay lets the view show the empty state before
            // the rebuilt items arrive.
            await Task.Delay(50);


            using var repo = await CaseContext.Repository.OpenRead();
            var lines = Lines.ReadOnly;
            var scripts =
                (await TreeModel.CreateTreeItems(lines, repo));

            TreeModel.TreeItems.TryAddItems(scripts);

            // Forcibly delay so the user knows something is going on.
            await Task.Delay(50);

            foreach (var item in TreeModel.TreeItems)
                item.IsExpanded = true;
        }
        finally
        {
            // The flag is reset in finally so a failed build does not block every later build.
            lock (SyncLock)
            {
                _isBuildingTree = false;
            }

            LoadCount--;
        }
    }

    // Decides whether the dialog may close with Yes. Lines are pulled on the calling thread before
    // the work moves to the thread pool. IsSaving is reset on every false path but left set on
    // success, for OnYesResult to clear in its finally block.
    protected override async Task<bool> ValidateYesResult()
    {
        try
        {
            IsSaving = true;
            RequestLines();
            return await TaskHelper.InvokeOnThreadPool(async () =>
            {
                if (!ValidateLines(suppressAutoUpdate: true))
                {
                    var message = "Some lines have errors that must be corrected before the changes can be saved." + Str.Nl2 +
                        "Please review the lines highlighted in red for invalid transcript or highlighter IDs, and clarify any highlighted page/line ranges.";
                    await NavigationService.ShowWarningDialog(message);
                    IsSaving = false;
                    return false;
                }

                DesignationTreeBuild build;
                IReadOnlyArray<DesignationScript> scriptsToReplace;
                using (var repo = await CaseContext.Repository.OpenRead())
                {
                    build = await TreeModel.CreateTreeItemsWithSources(Lines.ReadOnly, repo);

                    // Existing scripts whose ids match the built scripts are the ones the save
                    // will replace.
                    var replaceIds = new RecordRange(new L1BarcodeInFilter(build.Scripts.Select(d => d.Id).WhereNotNull().ToList().ToArray()));
                    scriptsToReplace = await repo.Select<DesignationScript>(replaceIds);
                }

                if (!await ConfirmAllLinesPlaced(build, "The changes were not saved"))
                {
                    IsSaving = false;
                    return false;
                }

                // Confirmation is asked only when existing lists will be overwritten; the backup
                // notice appears only when BackUpBeforeUpdate is on.
                if (scriptsToReplace.Count > 0)
                {
                    var message = "These existing designation lists will be replaced:" + Str.Nl2 +
                        scriptsToReplace.Select(s => s.GetLabel()).Join(Str.Nl, 3) + Str.Nl2 +
                        (BackUpBeforeUpdate ? "A backup copy of the existing lists will be created prior to being replaced." + Str.Nl2 : "") +
                        "Do you want to continue?";
                    var dialog = NavigationService.CreateMessageDialog();
                    var replaceLabel = scriptsToReplace.Count == 1 ? "Replace List" : "Replace Lists";
                    dialog.Configure(message, "Confirm", replaceLabel, null, "Cancel");
                    dialog.ButtonOrder = MessageBoxButtonOrder.NoYesCancel;
                    dialog.Icon = MessageBoxIcon.Warning;

                    // Only the Replace button continues; Cancel or closing the dialog aborts the
                    // save.
                    if (await dialog.ShowDialog() != DialogResult.Yes)
                    {
                        IsSaving = false;
                        return false;
                    }
                }

                return true;
            });
        }
        catch (Exception)
        {
            IsSaving = false;
            return false;
        }
    }

    // Rebuilds the scripts from the current lines inside a read-write repository rather than
    // reusing the preview tree, inserts them with the backup choice and the ids shown in the tree,
    // then commits. The dialog is disabled throughout; exceptions are logged, not rethrown.
    protected override async Task OnYesResult()
    {
        try
        {
            IsEnabled = false;
            DesignationTreeBuild? incomplete = null;
            await TaskHelper.InvokeOnThreadPool(async () =>
            {
                using var repo = await CaseContext.Repository.OpenReadWrite();
                var build = await TreeModel.CreateTreeItemsWithSources(Lines.ReadOnly, repo);
                // An unplaced line aborts before any insert, so no partial update is committed;
                // the warning is shown after the thread-pool work returns.
                if (build.UnplacedLines.Count > 0)
                {
                    // a line could not be added to a list; report it instead of saving an incomplete update
                    incomplete = build;
                    return;
                }

                var updatedStars = build.Scripts;

                var treeScriptIds = TreeModel.TreeItems.Select(t => (t.Item as DesignationScript)?.Id).WhereNotNull().ToReadOnly();

                await TranscriptToolkit.InsertScripts(updatedStars, BackUpBeforeUpdate, treeScriptIds, repo);
                await repo.CommitChanges();
            });

            if (incomplete is not null)
                await ConfirmAllLinesPlaced(incomplete, "The changes were not saved");
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Exception);
        }
        finally
        {
            IsEnabled = true;
            IsSaving = false;
        }
    }

    // Assigning AutoUpdate writes the setting back and, when it is on, validates. The toolkit
    // subscriptions made here are removed in OnViewDisappeared, so the two must stay paired.
    // RefreshContent runs without being awaited, so the ValidateLines call below can run before
    // the option lists are loaded.
    protected override void OnViewAppeared()
    {
        AutoUpdate = OblaRoContext.AppSettings.Designations.IsWizardAutoUpdateEnabled;
        BackUpBeforeUpdate = OblaRoContext.AppSettings.Designations.IsWizardBackupExistingEnabled;
        TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
        TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
        base.OnViewAppeared();
        RefreshContent().HandleFaulted(LogAspect.Designations);
        ValidateLines();
    }

    protected override void OnViewDisappeared()
    {
        TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
        TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
        base.OnViewDisappeared();
    }

    private void InsertLine(IDesignationsWizardLineViewModel line) => InsertLines(ReadOnlyArray.AsReadOnlyArrayOf(line));

    private void InsertLines(IReadOnlyArray<string> text)
        => InsertLines(text.SelectToReadOnly(t => CreateLine(t)));

    // Pulls the current text first so the insert is placed relative to what the user sees. The
    // index is one past the cursor line when the caret is at its end, and is clamped to the line
    // count. The caret moves by each line's text length plus four; inserting "H2" and "1:1-2:3"
    // moves it 2 + 7 + 8 = 17.
    private void InsertLines(IReadOnlyArray<IDesignationsWizardLineViewModel> lines)
    {
        if (lines.Count == 0)
            return;

        RequestLines();
        var index = IsInsertionAtEndOfLine ? CurrentLineIndex + 1 : CurrentLineIndex;
        index = Math.Min(Lines.Count, index);

        var insertOffset = lines.Sum(l => l.Text?.Length ?? 0) + lines.Count * 4;

        using (BeginNotifySuspensionScope())
        {
            Lines.InsertRange(index, lines);
            // Moving InsertionIndex re-derives CurrentLineIndex and the end-of-line flag, with
            // notifications held until the scope closes.
            InsertionIndex += insertOffset;
        }
    }

    // Cached from the toolkit by RefreshHighlighters and used as the fallback in
    // FindHighlighterAtLine.
    Highlighter DefaultHighlighter { get; set; }
    // Scans upward from lineIndex, inclusive, to the nearest highlighter line; an out-of-range
    // index or no such line yields DefaultHighlighter.
    private Highlighter FindHighlighterAtLine(int lineIndex)
    {
        var defaultHighlighter = DefaultHighlighter;
        var allLines = Lines.ReadOnly;
        if (lineIndex < 0 || lineIndex >= allLines.Count)
            return defaultHighlighter;

        for (var i = lineIndex; i >= 0; i--)
        {
            var isHighlighter = allLines[i].IsHighlighter;
            if (isHighlighter)
            {
                return allLines[i].Highlighter;
            }
        }

        return DefaultHighlighter;
    }

    // Loads every list as an option whose action calls AddScript, refreshes the highlighter and
    // deposition options, and loads the media ids. Scripts are sorted by Id and then re-sorted
    // with IdComparer, so IdComparer decides the final order.
    private async Task RefreshContent()
    {
        DeletedScenes.Clear();

        using var repo = await CaseContext.Repository.OpenRead();
        var projects = await repo.Select<DesignationScript>();
        AllScriptOptions = projects
            .OrderBy(d => d.Id).ToReadOnly()
            .OrderBy(d => d.Id, IdComparer.Default)
            .Select(d => RecordOption.Create(d, s => AddScript(s).HandleFaulted(LogAspect.Designations), _ => false))
            .ToArray()
            .AsReadOnlyArray();

        RefreshHighlighters();
        RefreshDepositions();

        NonScriptIds = (await repo.Select<IL1Media>(new RecordRange(new MediaTypeInFilter([MediaType.Audio, MediaType.AudioVideo, MediaType.Video, MediaType.Image, MediaType.Text]))))
            .SelectToReadOnly(m => m.Id);
    }

    // Keeps the cursor's highlighter across a refresh by id, falling back to the default and then
    // to id 1. Existing highlighter lines are rebound to the new instance with the same id; lines
    // with id 0 or an unknown id are left as they are.
    private void RefreshHighlighters()
    {
        var defaultHighlighter = TranscriptToolkit.DefaultHighlighter;
        var currentId = CurrentLineHighlighter?.Id ?? defaultHighlighter?.Id ?? 1;

        var highlighters = TranscriptToolkit.Highlighters;
        var lines = Lines.ReadOnly;

        DefaultHighlighter = TranscriptToolkit.DefaultHighlighter;
        Highlighters = highlighters;

        HighlighterOptions = highlighters.SelectToReadOnly(h => RecordOption.Create(h,
                s =>
                {
                    SetHighlighter(s);
                }, _ => false));
        CurrentLineHighlighter = highlighters.FirstOrDefault(h => h.Id == currentId) ?? defaultHighlighter;
        foreach (var line in lines)
        {
            if (line.IsHighlighter)
            {
                var id = line.Highlighter?.Id ?? 0;
                if (id > 0)
                {
                    var highlighter = highlighters.FirstOrDefault(h => h.Id == id);
                    if (highlighter != null)
                    {
                        line.SetAsHighlighter(highlighter);
                    }
                }
            }
        }
        // Raised again after the assignment above, whether or not that setter reported a change.
        OnPropertyChanged(nameof(HighlighterOptions));
    }

    // Options are ordered by Id and each one inserts its deposition at the cursor when chosen.
    private void RefreshDepositions()
    {
        var depositions = TranscriptToolkit.Depositions;
        Depositions = depositions;
        AllDepositionOptions = depositions.OrderBy(d => d.Id).Select(d => RecordOption.Create(d,
            s => SetDeposition(s).HandleFaulted(LogAspect.Designations), _ => false)).ToReadOnly();
    }

    // Case-insensitive substring match on the trimmed filter against the deposition Id; for
    // example "ab" matches "XAB-01". Empty or whitespace-only filters show every option.
    private void OnDepositionFilterChanged()
    {
        var filter = DepositionFilter?.Trim();
        if (string.IsNullOrWhiteSpace(filter))
        {
            DepositionOptions = AllDepositionOptions;
        }
        else
        {
            var options = AllDepositionOptions.Where(d => d.Value.Id.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToReadOnly();
            DepositionOptions = options;
        }
    }

    // Same matching as the deposition filter, applied to the script options.
    private void OnScriptFilterChanged()
    {
        var filter = ScriptFilter?.Trim();
        if (string.IsNullOrWhiteSpace(filter))
        {
            ScriptOptions = AllScriptOptions;
        }
        else
        {
            var options = AllScriptOptions.Where(d => d.Value.Id.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToReadOnly();
            ScriptOptions = options;
        }
    }

    // The handler returns a Task, so the synchronous refresh is wrapped for it.
    private Task TranscriptToolkit_DepositionsChanged(object sender, EventArgs e)
        => TaskHelper.InvokeAndReturnAsTask(RefreshDepositions);

    private Task TranscriptToolkit_HighlightersChanged(object sender, EventArgs e)
        => TaskHelper.InvokeAndReturnAsTask(RefreshHighlighters);

    public IReadOnlyArray<RecordOption<DesignationScript>> AllScriptOptions
    {
        get => _allScriptOptions;
        // A new full list also replaces the visible ScriptOptions and raises HasScripts.
        set
        {
            if (!Notifier.SetProperty(ref _allScriptOptions, value))
                return;

            ScriptOptions = value;
            OnPropertyChanged(nameof(HasScripts));
        }
    }

    public IReadOnlyArray<RecordOption<Deposition>> AllDepositionOptions
    {
        get => _allDepositionOptions;
        // A new full list also replaces the visible DepositionOptions and raises HasDepositions.
        set
        {
            if (!Notifier.SetProperty(ref _allDepositionOptions, value))
                return;

            DepositionOptions = value;
            OnPropertyChanged(nameof(HasDepositions));
        }
    }
    
    public string ParsedTextError
    {
        get => _parsedTextError;
        set
        {
            if (!Notifier.SetProperty(ref _parsedTextError, value))
                return;

            OnPropertyChanged(nameof(HasParseError));
        }
    }

    public string ParsedTextWarning
    {
        get => _parsedTextWarning;
        set
        {
            if (!Notifier.SetProperty(ref _parsedTextWarning, value))
                return;

            OnPropertyChanged(nameof(HasParseWarning));
        }
    }

    public bool HasParseError => !string.IsNullOrWhiteSpace(ParsedTextError);

    public bool HasParseWarning => !string.IsNullOrWhiteSpace(ParsedTextWarning);

    public ITranscriptToolkit TranscriptToolkit { get; }

    public IDesignationsTreeViewModel TreeModel { get; }

    public IReadOnlyArray<RecordOption<DesignationScript>> ScriptOptions
    {
        get => _scriptOptions;
        set => Notifier.SetProperty(ref _scriptOptions, value);
    }

    public IReadOnlyArray<RecordOption<Highlighter>> HighlighterOptions
    {
        get => _highlighterOptions;
        set => Notifier.SetProperty(ref _highlighterOptions, value);
    }

    public IReadOnlyArray<RecordOption<Deposition>> DepositionOptions
    {
        get => _depositionOptions;
        set => Notifier.SetProperty(ref _depositionOptions, value);
    }

    public IReadOnlyArray<Highlighter> Highlighters
    {
        get => _highlighters;
        set => Notifier.SetProperty(ref _highlighters, value);
    }

    public IReadOnlyArray<Deposition> Depositions
    {
        get => _depositions;
        set => Notifier.SetProperty(ref _depositions, value);
    }

    public bool AutoUpdate
    {
        get => _autoUpdate;
        // Persists the choice to the app settings; turning it on validates at once, which can
        // schedule a preview rebuild.
        set
        {
            if (!Notifier.SetProperty(ref _autoUpdate, value))
                return;

            OblaRoContext.AppSettings.Designations.IsWizardAutoUpdateEnabled = value;
            if (value) ValidateLines();

            OnPropertyChanged(nameof(AutoUpdate));
        }
    }

    public bool BackUpBeforeUpdate
    {
        get => _backUpBeforeUpdate;
        // Persists the choice; ValidateYesResult and OnYesResult read it when saving.
        set
        {
            if (!Notifier.SetProperty(ref _backUpBeforeUpdate, value))
                return;

            OblaRoContext.AppSettings.Designations.IsWizardBackupExistingEnabled = value;

            OnPropertyChanged(nameof(BackUpBeforeUpdate));
        }
    }

    public int CurrentLineIndex
    {
        get => _currentLineIndex;
        // When the cursor leaves a line, that line is revalidated; the bounds check covers the old
        // index no longer existing after lines were removed.
        set
        {
            var oldLineIndex = _currentLineIndex;
            if (!Notifier.SetProperty(ref _currentLineIndex, value))
                return;

            var lines = Lines.ReadOnly;
            if (oldLineIndex >= 0 && oldLineIndex <= lines.Count - 1)
                lines[oldLineIndex].Validate();

            OnPropertyChanged(nameof(CurrentLineIndex));
        }
    }

    public int InsertionIndex
    {
        get => _insertionIndex;
        set
        {
            var oldIndex = 0;
            // The line state below is recomputed even when the offset is unchanged; only the
            // InsertionIndex notification depends on a change.
            var changed = Notifier.SetProperty(ref _insertionIndex, value, ref oldIndex, true);

            using (BeginNotifySuspensionScope())
            {
                // At the start of the document, or with no lines, there's no need to search for the Line.
                if (value == 0 || Lines.Count == 0)
                {
                    IsInsertionAtEndOfLine = false;
                    CurrentLineIndex = 0;
                    CurrentLineHighlighter = FindHighlighterAtLine(0);
                }
                else
                {
                    //we need to update the lineIndex and isEndOfLine only if the position is somewhere within the document!
                    var lines = Lines.ReadOnly;
                    var currentPosition = value;

                    int descendingCursorPosition = currentPosition;
                    int lineIndex = -1;
                    foreach (var line in lines)
                    {
                        descendingCursorPosition -= line.Text.Length + 4;
                        lineIndex++;
                        if (descendingCursorPosition <= 0)
                            break;
                    }

                    // An offset past the last line leaves the loop on the last index with a
                    // positive remainder, which counts as end of line if the line has text.
                    lineIndex = Math.Max(0, Math.Min(lines.Count - 1, lineIndex));
                    IsInsertionAtEndOfLine = !string.IsNullOrEmpty(lines[lineIndex].Text) && 
                        descendingCursorPosition >= -2;

                    CurrentLineHighlighter = FindHighlighterAtLine(lineIndex);
                    CurrentLineIndex = lineIndex;
                }
            }

            if (changed)
                OnPropertyChanged(nameof(InsertionIndex));
        }
    }

    public bool IsInsertionAtEndOfLine
    {
        get => _isInsertionAtEndOfLine;
        set => Notifier.SetProperty(ref _isInsertionAtEndOfLine, value);
    }

    public Highlighter CurrentLineHighlighter
    {
        get => _currentLineHighlighter;
        set => Notifier.SetProperty(ref _currentLineHighlighter, value);
    }

    // IsLoading and CanSave depend on this counter, so both are raised with it.
    public int LoadCount
    {
        get => _loadCount;
        set
        {
            if (!Notifier.SetProperty(ref _loadCount, value))
                return;

            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    public bool IsSaving
    {
        get => _isSaving;
        set
        {
            if (!Notifier.SetProperty(ref _isSaving, value))
                return;

            OnPropertyChanged(nameof(CanSave));
        }
    }

    // Saving is blocked while any load or build is running and while a save is in progress.
    public bool CanSave => IsLoading is false && IsSaving is false;

    public bool IsLoading => LoadCount > 0;

    public IObservableList<IDesignationsWizardLineViewModel> Lines { get; }

    public bool HasScripts => AllScriptOptions?.Count > 0;

    public bool HasDepositions => AllDepositionOptions?.Count > 0;

    public bool HasHighlighters => HighlighterOptions?.Count > 0;

    public string DepositionFilter
    {
        get => _depositionFilter;
        set
        {
            if (!Notifier.SetProperty(ref _depositionFilter, value))
                return;
            OnDepositionFilterChanged();
            OnPropertyChanged(nameof(HasDepositionFilter));
        }
    }

    public bool HasDepositionFilter => !string.IsNullOrEmpty(DepositionFilter);

    public string ScriptFilter
    {
        get => _scriptFilter;
        set
        {
            if (!Notifier.SetProperty(ref _scriptFilter, value))
                return;
            OnScriptFilterChanged();
            OnPropertyChanged(nameof(HasScriptFilter));
        }
    }

    public bool HasScriptFilter => !string.IsNullOrEmpty(ScriptFilter);

    public bool ShowInstructions
    {
        get => _showInstructions;
        set
        {
            if (!Notifier.SetProperty(ref _showInstructions, value))
                return;

            OnPropertyChanged(nameof(ShowInstructions));
        }
    }

    public bool SuppressInstructions
    {
        get => _suppressInstructions;
        set
        {
            if (!Notifier.SetProperty(ref _suppressInstructions, value))
                return;

            OnPropertyChanged(nameof(SuppressInstructions));
        }
    }

    public bool ShowWarnings
    {
        get => _showWarnings;
        set
        {
            if (!Notifier.SetProperty(ref _showWarnings, value))
                return;

            OnPropertyChanged(nameof(ShowWarnings));
        }
    }
}
