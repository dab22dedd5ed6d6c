/*
 * A dialog model for building an objection report: the user puts together an ordered list of
 * designations, objections, responses and rulings columns and picks a file type and a designation
 * arrangement. Columns is the master list, and every change to it rebuilds the designation and
 * objection sublists and fills in any missing links between columns. Confirming the dialog
 * validates the column rules and writes each link back as a column index. It then builds the
 * report elements for each script record to collect remarks that nothing matched, and asks the
 * user before going on. The saved columns are loaded in the background when the view appears, and
 * the change handler is attached only while the view is shown.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.ViewModels.Reporting;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IObjectionReportViewModel))]
public class ObjectionReportViewModel : ReportViewModelBase<ObjectionReportSettings>, IObjectionReportViewModel, IHasDisplay, IOkCancelCaptionConfig, IYesNoCancelCaptionConfig
{
    /// <summary>
    /// Rebuilt from Columns in Columns_ItemsChanged on every change, so any direct edits are
    /// overwritten at the next change.
    /// </summary>
    public ObservableList<DesignationsColumn> DesignationColumns { get; } = [];
    public ObservableList<ObjectionsColumn> ObjectionColumns { get; } = [];
    /// <summary>
    /// The order here is the report's column order, and the stored link indices
    /// (ObjectingToColumnIndex and the like) are positions in this list.
    /// </summary>
    public ObservableList<IObjectionReportColumnViewModel> Columns { get; } = [];
    public ObservableList<Option<DesignationArrangement>> DesignationArrangements { get; } = [];
    /// <summary>
    /// Wraps a model column in a column view model whose parent is this dialog.
    /// </summary>
    private readonly Func<ObjectionReportColumn, IObjectionReportViewModel, IObjectionReportColumnViewModel> _itemFactory;
    private readonly Func<IFileStatusViewModel> _fileErrorFactory;
    private IObjectionReportColumnViewModel? _selectedColumn;
    private bool _showAdvancedOptions;
    private Option<DesignationArrangement>? _selectedDesignationArrangement;

    public ObjectionReportViewModel(ICaseContext caseContext, Func<ObjectionReportColumn, IObjectionReportViewModel, IObjectionReportColumnViewModel> itemFactory, Func<IFileStatusViewModel> fileErrorFactory, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
    {
        _itemFactory = itemFactory;
        _fileErrorFactory = fileErrorFactory;
        TranscriptToolkit = transcriptToolkit;

        DisplayName = "Create Objection Report";
        YesOkCaption = "Create Report";

        FileTypes.SetItems([
            Option.Create("Microsoft Excel (.xlsx)", FileType.Xlsx),
            Option.Create("Microsoft Word (.docx)", FileType.Docx),
            Option.Create("PDF", FileType.Pdf),
        ]);

        // Defaults to the first option, Excel.
        SelectedFileType = FileTypes[0];

        this.SetViewSynchronizationEnabled(Columns, true);
        this.SetViewSynchronizationEnabled(DesignationColumns, true);
        this.SetViewSynchronizationEnabled(ObjectionColumns, true);
        this.SetViewSynchronizationEnabled(DesignationArrangements, true);
    }

    /// <summary>
    /// The column is initialized before it is added, so the change handler sees a ready column and
    /// can link it to the last designations or objections column.
    /// </summary>
    public async Task AddColumn(ObjectionReportColumnType type)
    {
        var column = _itemFactory(ObjectionReportColumn.Create(type), this);
        await column.Initialize();
        Columns.Add(column);
        SelectedColumn = column;
    }

    /// <summary>
    /// Columns that point at the removed column keep that link, because Columns_ItemsChanged only
    /// fills in links that are null.
    /// </summary>
    public void RemoveSelectedColumn()
    {
        if (SelectedColumn is { } column)
            Columns.Remove(column);
        SelectedColumn = null;
    }

    public void MoveSelectedColumnUp()
    {
        // The i > 0 guard stops the first column from moving, so a column at index 0 stays put.
        if (SelectedColumn is { } column && Columns.IndexOf(column) is var i and > 0)
            Columns.ShiftItems([i], -1);
    }

    public void MoveSelectedColumnDown()
    {
        if (SelectedColumn is { } column && Columns.IndexOf(column) is var i && i < Columns.Count - 1)
            Columns.ShiftItems([i], 1);
    }

    public Option<DesignationArrangement>? SelectedDesignationArrangement
    {
        get => _selectedDesignationArrangement;
        set
        {
            if (!Notifier.SetProperty(ref _selectedDesignationArrangement, value))
                return;
            OnPropertyChanged();
        }
    }

    public IObjectionReportColumnViewModel? SelectedColumn
    {
        get => _selectedColumn;
        set
        {
            // The move and selection flags depend on the selection, so they are raised again
            // whenever it changes.
            if (!Notifier.SetProperty(ref _selectedColumn, value))
                return;
            OnPropertyChanged(nameof(CanMoveSelectedColumnUp));
            OnPropertyChanged(nameof(CanMoveSelectedColumnDown));
            OnPropertyChanged(nameof(HasSelectedColumn));
            OnPropertyChanged();
        }
    }

    public bool HasAnyColumns => Columns.Count > 0;
    public bool HasSelectedColumn => SelectedColumn is not null;
    public bool CanMoveSelectedColumnUp => HasSelectedColumn && Columns.IndexOf(SelectedColumn) > 0;
    public bool CanMoveSelectedColumnDown => HasSelectedColumn && Columns.IndexOf(SelectedColumn) < Columns.Count - 1;

    public bool ShowAdvancedOptions
    {
        get => _showAdvancedOptions;
        set => Notifier.SetProperty(ref _showAdvancedOptions, value);
    }

    public ITranscriptToolkit TranscriptToolkit { get; }

    /// <summary>
    /// Checks run in order and stop at the first failure: the column-kind rules, each column's own
    /// Validate, then the unmatched-remarks prompt, and finally the base validation.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        var hasResponsesColumn = Columns.Any(c => c.Item is ResponsesColumn);
        var hasRulingsColumn = Columns.Any(c => c.Item is RulingsColumn);

        if (!Columns.Any(c => c.Item is DesignationsColumn))
        {
            await NavigationService.ShowWarningDialog("Please add at least one designations column.", "Error");
            return false;
        }

        // An objections column is required only when a responses or rulings column exists, because
        // those have nothing to attach to without one.
        if (!Columns.Any(c => c.Item is ObjectionsColumn) && (hasResponsesColumn || hasRulingsColumn))
        {
            await NavigationService.ShowWarningDialog("Please add at least one objections column.");
            return false;
        }

        foreach (var column in Columns)
        {
            if (!await column.Validate())
                return false;
        }

        var records = Records.ToReadOnlyWhereOfType<IScriptRecord>();

        // Objection-based columns are cleared before the root elements are built below, and each
        // column's link is turned into an index into Columns.
        foreach (var column in Columns.ReadOnly)
        {
            if (column.Item is ObjectionsColumnBase objCol)
                objCol.ClearContent();

            switch (column.Item)
            {
                case DesignationsColumn designCol:
                    designCol.HighlighterIds = column.Highlighters.Where(h => h.IsSelected).Select(v => v.Value.Id).AsReadOnlyArray();
                    break;

                case ObjectionsColumn objColumn:
                    // If no column matches, the stored index is whatever IndexOf returns for a
                    // missing item, and Columns_ItemsChanged treats a negative index as "link to
                    // the last column of that kind".
                    var objected = Columns.FirstOrDefault(ci => ci.Item == column.ObjectedTo);
                    objColumn.ObjectingToColumnIndex = Columns.ReadOnly.IndexOf(objected);
                    break;

                case ResponsesColumn respColumn:
                    var responding = Columns.FirstOrDefault(ri => ri.Item == column.RespondedTo);
                    respColumn.RespondingToColumnIndex = Columns.ReadOnly.IndexOf(responding);
                    break;

                case RulingsColumn rulColumn:
                    // Rulings columns keep their link in RespondedTo, the same as responses.
                    var ruling = Columns.FirstOrDefault(ri => ri.Item == column.RespondedTo);
                    rulColumn.RulingOnColumnIndex = Columns.ReadOnly.IndexOf(ruling);
                    break;
            }
        }

        var columns = Columns.ReadOnly.SelectToReadOnlyWhereNotNull(c => c.Item);
        // The null-forgiving operator relies on the arrangement chosen in the background task of
        // OnViewAppearing.
        var arrangement = SelectedDesignationArrangement!.Value;
        var highlighters = TranscriptToolkit.Highlighters;
        var repo = CaseContext.Repository;

        // Collects the deposition IDs seen in every record's elements, duplicates included; they
        // are deduped before use.
        var designatedDepoIds = new List<string>();
        var unused = new List<ObjectionReportUnusedRemark>();
        // Usage counts restart with each record, so a remark any record used is remembered here.
        var used = new List<Remark>();

        foreach (var rec in records)
        {
            var root = await ObjectionReportHelper.CreateRootElements(rec, columns, arrangement, highlighters, repo, TranscriptToolkit);
            designatedDepoIds.AddRange(root.SelectDistinctToArray(e => e.Deposition.Id));

            // For each designations element, looks at the objections columns linked to its column
            // and the responses and rulings columns linked to those. Passing unused in lets
            // GetUnusedRemarks skip remarks that are already listed.
            foreach (var e in root.OfType<ObjectionReportDesignations>())
            {
                foreach (var colObj in Columns.Where(c => c.ObjectedTo == e.Column).Select(c => c.Item).OfType<ObjectionsColumn>())
                {
                    unused.AddRange(GetUnusedRemarks(colObj, unused));

                    foreach (var colResp in Columns.Where(c => c.RespondedTo == colObj).Select(c => c.Item).OfType<ResponsesColumn>())
                        unused.AddRange(GetUnusedRemarks(colResp, unused));

                    foreach (var colRul in Columns.Where(c => c.RespondedTo == colObj).Select(c => c.Item).OfType<RulingsColumn>())
                        unused.AddRange(GetUnusedRemarks(colRul, unused));
                }
            }

            used.AddRange(columns.OfType<ObjectionsColumnBase>().SelectMany(c => c.Content).Where(r => r.UsageCount > 0));
        }

        // A remark that one record left unused but another used is dropped here. For example, if
        // it is unused after record 1 but has UsageCount 1 after record 2, it is removed.
        unused.RemoveAll(u => used.Contains(u.Remark));

        if (unused.Count > 0)
        {
            var hasObjections = unused.Any(u => u.IsObjection);
            var hasResponses = unused.Any(u => u.IsResponse || u.IsRuling);
            // If any objection is unmatched, the target is "designations", and it becomes
            // "designations or objections" when responses or rulings are unmatched too. If only
            // responses or rulings are unmatched, the target is "objections".
            var category = hasObjections ? "designations" : "objections";

            if (hasObjections && hasResponses)
                category += " or objections";

            var message = "The lines below in the input file(s) could not be matched to " + category + ".";

            designatedDepoIds.Dedupe(IdComparer.Default);
            // Lists the depositions of unmatched remarks that no record's elements designated.
            var unmatchedTranscripts = unused
                .Select(u => u.Remark.DepositionId)
                .Where(i => !designatedDepoIds.Contains(i, IdComparer.Default))
                .Distinct(IdComparer.Default);

            if (unmatchedTranscripts.ToList() is { Count: > 0 } transcripts)
            {
                message += " Additionally, the following transcript IDs in the input file could not be matched to any of the designations in the report:" + Str.Nl2 + transcripts.Join(Str.Nl, 3);
            }

            message += Str.Nl2 + "Do you want to continue? The unmatched items will not be included on the report.";

            var fileStatus = _fileErrorFactory();
            fileStatus.DisplayName = "Create Objection Report";
            fileStatus.YesOkCaption = "Yes, Continue";
            fileStatus.NoCaption = "No, Go Back";
            fileStatus.Status = message;
            // Sorted by file name, then line number, so the listed lines follow the input files.
            fileStatus.Items = unused.OrderBy(u => u.Filename).ThenBy(u => u.LineNumber).ToReadOnly();

            var errorResult = await fileStatus.ShowDialog();
            // Any answer other than Yes keeps the dialog open.
            if (errorResult != DialogResult.Yes)
                return false;
        }

        return await base.ValidateYesResult();
    }

    /// <summary>
    /// Returns the remarks in Content and Errors that have UsageCount 0 and are not already in
    /// allUnused. It checks only allUnused, not the list it is building.
    /// </summary>
    private static IEnumerable<ObjectionReportUnusedRemark> GetUnusedRemarks(ObjectionsColumnBase column, IReadOnlyList<ObjectionReportUnusedRemark> allUnused)
    {
        var list = new List<ObjectionReportUnusedRemark>();

        list.AddRange(column.Content.Where(c => c.UsageCount == 0).Where(c => !allUnused.Any(u => u.Remark == c)).Select(c => new ObjectionReportUnusedRemark(c, column)));
        list.AddRange(column.Errors.Where(c => c.UsageCount == 0).Where(c => !allUnused.Any(u => u.Remark == c)).Select(c => new ObjectionReportUnusedRemark(c, column)));

        return list;
    }

    /// <summary>
    /// Saves the current columns, turns off ShowInViewer, and keeps the previous arrangement if
    /// none is selected.
    /// </summary>
    protected override Task OnYesResult()
    {
        if (DialogSettings is {  } settings)
        {
            settings.Columns = Columns.ReadOnly.SelectToReadOnlyWhereNotNull(c => c.Item);
            settings.ShowInViewer = false;
            settings.DesignationArrangement = SelectedDesignationArrangement?.Value ?? settings.DesignationArrangement;
        }

        return base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        // Subscribed before the background load, so the SetItems call below runs the link and
        // sublist logic for the loaded columns.
        Columns.ItemsChanged += Columns_ItemsChanged;
        base.OnViewAppearing();

        // Columns are created from the saved settings and initialized one at a time, then set all
        // at once. The arrangement options and the selection stay empty until this task finishes.
        Task.Run(async () =>
        {
            var items = DialogSettings?.Columns.SelectToReadOnly(c => _itemFactory(c, this)) ?? [];

            foreach (var item in items)
                await item.Initialize();

            Columns.SetItems(items);

            DesignationArrangements.SetItems([
                Option.Create("Offset stacked", DesignationArrangement.StackedOffset),
                Option.Create("Stacked", DesignationArrangement.Stacked),
                Option.Create("Full Transcript", DesignationArrangement.Transcript),
            ]);

            // Picks the option that matches the saved arrangement, falling back to the first one,
            // "Offset stacked".
            SelectedDesignationArrangement = DesignationArrangements.FirstOrDefault(o => o.Value == DialogSettings?.DesignationArrangement) ?? DesignationArrangements[0];
        })
        .HandleFaulted();
    }

    protected override void OnViewDisappearing()
    {
        base.OnViewDisappearing();
        // Detached after the base call so the handler does not run once the view is gone.
        Columns.ItemsChanged -= Columns_ItemsChanged;
    }

    /// <summary>
    /// Fills in only the links that are still null, using the stored index. An index in range links
    /// to the column at that position, or to null if that column is the wrong kind. A negative
    /// index links to the last column of the needed kind, and an index at or past Count leaves the
    /// link null.
    /// </summary>
    private void Columns_ItemsChanged(object? sender, CollectionChangeEventArgs<IObjectionReportColumnViewModel> e)
    {
        DesignationColumns.SetItems(Columns.SelectToReadOnlyWhereNotNull(c => c.Item as DesignationsColumn));
        ObjectionColumns.SetItems(Columns.SelectToReadOnlyWhereNotNull(c => c.Item as ObjectionsColumn));

        var all = Columns.ReadOnly;

        foreach (var column in all)
        {
            switch (column.Item)
            {
                case ObjectionsColumn objCol:
                    if (column.ObjectedTo is not null)
                        break;

                    // Example: with Columns [Designations A, Objections B] and B's stored index 0,
                    // B is linked to A. With index -1, B is linked to the last designations
                    // column, which is also A.
                    if (objCol.ObjectingToColumnIndex >= 0 && objCol.ObjectingToColumnIndex < all.Count)
                        column.ObjectedTo = all[objCol.ObjectingToColumnIndex].Item as DesignationsColumn;
                    else if (objCol.ObjectingToColumnIndex < 0)
                        column.ObjectedTo = DesignationColumns.LastOrDefault();
                    break;

                case ResponsesColumn respCol:
                    if (column.RespondedTo is not null)
                        break;

                    if (respCol.RespondingToColumnIndex >= 0 && respCol.RespondingToColumnIndex < all.Count)
                        column.RespondedTo = all[respCol.RespondingToColumnIndex].Item as ObjectionsColumn;
                    else if (respCol.RespondingToColumnIndex < 0)
                        column.RespondedTo = ObjectionColumns.LastOrDefault();
                    break;

                case RulingsColumn rulCol:
                    // Same rule as responses, but the link comes from RulingOnColumnIndex.
                    if (column.RespondedTo is null)
                    {
                        if (rulCol.RulingOnColumnIndex >= 0 && rulCol.RulingOnColumnIndex < all.Count)
                            column.RespondedTo = all[rulCol.RulingOnColumnIndex].Item as ObjectionsColumn;
                        else if (rulCol.RulingOnColumnIndex < 0)
                            column.RespondedTo = ObjectionColumns.LastOrDefault();
                    }
                    break;
            }
        }

        // When the selected column has been removed, the first column is selected, or nothing if
        // the list is empty.
        if (SelectedColumn is null || !Columns.Contains(SelectedColumn))
            SelectedColumn = Columns.FirstOrDefault();

        // The move and empty flags depend on positions and the count, so they are raised after
        // every change to the list.
        OnPropertyChanged(nameof(CanMoveSelectedColumnUp));
        OnPropertyChanged(nameof(CanMoveSelectedColumnDown));
        OnPropertyChanged(nameof(HasAnyColumns));
    }
}
