/*
 * Presents notebook records as a tab of the media tree. The constructor turns off sorting and
 * registers twelve local filter options, which pick by media type, linked state or notebook kind.
 * Records passed to the sidebar are narrowed to notebooks that do not require an attachment. Each
 * selection change refreshes the import parameter's records from the selected tree nodes, so an
 * import started from this tab acts on the current selection. Adding creates a record named "New
 * Notebook", and the sidebar command opens the notebooks sidebar.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Properties;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model for a notebooks tab view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(INotebooksTabViewModel))]
public class NotebooksTabViewModel
    : MediaTabViewModelBase<OblaRo.Models.Notebook, INotebooksSidebarViewModel>,
      INotebooksTabViewModel
{
    /// <summary>
    /// Gets the command parameter that will be used to support importing notebooks.
    /// </summary>
    /// <value>
    /// The command parameter that will be used to support importing notebooks.
    /// </value>
    public ImportCommandParameter ImportNotebooksCommandParameter { get; }
        = new ImportCommandParameter { Format = ImportFormat.Notebooks };

    /// <summary>
    /// Initializes a new instance of the NotebooksTabViewModel class.
    /// </summary>
    /// <param name="context">
    /// The context which provides data for this view model.
    /// </param>
    public NotebooksTabViewModel(IMediaTreeContext<Notebook> context)
        : base(context)
    {
        // Sorting is off here as it is in the notebooks sidebar, so both views show notebooks in
        // the order the context provides.
        CanSort = false;

        // The first ten options filter media inside notebooks by media type; the two "Linked"
        // options add isLinked, and the last two pass a null media type so that they filter by
        // notebook kind instead. The options are added in the order listed.
        LocalFilters.AddRange([
            Option.Create(
                "Pages",
                new RecordSearchFilter(mediaType: MediaType.Page, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Annotations",
                new RecordSearchFilter(mediaType: MediaType.Annotation, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "AV Segments",
                new RecordSearchFilter(mediaType: MediaType.AVSegment, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "AV Clips",
                new RecordSearchFilter(mediaType: MediaType.AVClip, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Transcripts",
                new RecordSearchFilter(mediaType: MediaType.Transcript, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Media Scripts",
                new RecordSearchFilter(mediaType: MediaType.MediaScript, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Designation Lists",
                new RecordSearchFilter(mediaType: MediaType.DesignationList, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Designations",
                new RecordSearchFilter(mediaType: MediaType.Designation, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Linked Pages",
                new RecordSearchFilter(mediaType: MediaType.Page, isLinked: true, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Linked Annotations",
                new RecordSearchFilter(mediaType: MediaType.Annotation, isLinked: true, notebookType: RecordSearchNotebookType.Media)
            ),
            Option.Create(
                "Native Files",
                new RecordSearchFilter(mediaType: null, notebookType: RecordSearchNotebookType.NativeFile)
            ),
            Option.Create(
                "Notebooks",
                new RecordSearchFilter(mediaType: null, notebookType: RecordSearchNotebookType.Container)
            )
        ]);
    }

    /// <see cref="MediaTabViewModelBase{T}.GetRecordsForSidebar"/>
    protected override IReadOnlyArray<ICaseRecord> GetRecordsForSidebar(MediaSidebarOptions options)
    {
        // OfType drops any record that is not a Notebook before the attachment test runs. For
        // example, three notebooks with one requiring an attachment reach the sidebar as two.
        return base.GetRecordsForSidebar(options)
            .OfType<Notebook>()
            .Where(r => !r.IsAttachmentRequired)
            .ToReadOnly();
    }

    /// <see cref="OblaRo.Extensions.ViewAwareExtensions.TryFireViewAppearing(OblaRo.Threading.IViewAware)"/>
    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        // Set after the base call, so root drops stay allowed on this tab whatever the base method
        // sets; the sidebar allows them only when it shows all records.
        TreeRoot.IsDropAllowedInRoot = true;
    }

    /// <see cref="MediaTabViewModelBase{T}.OnSelectionChanged"/>
    protected override void OnSelectionChanged()
    {
        base.OnSelectionChanged();
        // Nodes whose Item is null are skipped, so three selected nodes with one empty item give
        // two records.
        ImportNotebooksCommandParameter.Records = TreeItems
            .SelectedDescendants
            .SelectToReadOnlyWhereNotNull(d => d.Item);
    }

    /// <see cref="MediaTabViewModelBase{T}.OnAdd"/>
    protected override Task OnAdd()
    {
        // The returned task is the one from AddRecord, so callers wait for the record to be
        // created. Unlike the sidebar's OnAdd, no tree items are added here.
        return AddRecord("New Notebook");
    }

    /// <see cref="MediaTabViewModelBase{T,TSidebar}.GetSidebarCommand"/>
    protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
    {
        // Matches the INotebooksSidebarViewModel type argument, which pairs this tab with the
        // notebooks sidebar.
        return Commands.ShowNotebooksSidebar;
    }
}
