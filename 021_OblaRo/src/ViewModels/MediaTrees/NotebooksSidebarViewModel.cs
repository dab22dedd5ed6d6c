using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model for a notebooks sidebar view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(INotebooksSidebarViewModel), typeof(NotebooksSidebarViewModel))]
public class NotebooksSidebarViewModel
    : MediaSidebarViewModelBase<OblaRo.Models.Notebook>,
      INotebooksSidebarViewModel
{
    /// <summary>
    /// Gets or sets the records that represent the root of this sidebar, if any.
    /// </summary>
    /// <value>
    /// Value that represents a collection of records that represent the root of this sidebar, if
    /// any.
    /// </value>
    private IReadOnlyArray<DatabaseId>? RootDatabaseIds { get; set; }

    /// <summary>
    /// Initializes a new instance of the NotebooksSidebarViewModel class.
    /// </summary>
    /// <param name="context">
    /// The context which provides data for this view model.
    /// </param>
    public NotebooksSidebarViewModel(IMediaTreeContext<Notebook> context)
        : base(context)
    {
        CanSort = false;
        CanAdd = true;
        AddCaption = "New Notebook...";
    }

    /// <see cref="IMediaSidebarViewModel.Reload"/>
    public override Task Reload(
        IReadOnlyArray<ICaseRecord> records,
        bool showAllRecords = false,
        bool doNotExpandSingle = false)
    {
        // In a filtered sidebar, the IDs of the given notebooks become the roots. Showing all
        // records sets an empty array rather than null, which tells the two states apart in
        // OnViewAppeared.
        if (!showAllRecords)
        {
            var ns = records.Cast<Notebook>();
            RootDatabaseIds = ReadOnlyArray.AsReadOnlyArray(ns.SelectToArray(r => r.DatabaseId));
        }
        else
        {
            RootDatabaseIds = ReadOnlyArray<DatabaseId>.Empty;
        }

        // Dropping at the root level is allowed only when every record is shown.
        TreeRoot.IsDropAllowedInRoot = showAllRecords;
        return base.Reload(records, showAllRecords, doNotExpandSingle);
    }

    /// <see cref="OblaRo.Extensions.ViewAwareExtensions.TryFireViewAppearing(OblaRo.Threading.IViewAware)"/>
    protected override void OnViewAppeared()
    {
        // Until the first Reload, RootDatabaseIds is null, so root drops stay allowed until a
        // filtered reload restricts them.
        TreeRoot.IsDropAllowedInRoot = ShowAllRecords || RootDatabaseIds is null;
        base.OnViewAppeared();
    }

    /// <see cref="IMediaSidebarViewModel.OnAdd"/>
    protected override async Task OnAdd()
    {
        var notebook = await AddRecord("New Notebook");

        // A new top-level notebook is inserted into the tree here only when the sidebar shows a
        // filtered set and does not auto load. Child notebooks are never inserted here.
        if (notebook is not null &&
            !ShowAllRecords &&
            !AutoLoad &&
            !notebook.HasParent)
        {
            try
            {
                using var token = ViewModelContext.LoadOp.CreateToken(cancelPrior: false);
                await token.Run<IReadOnlyArray<ICaseRecord>>([notebook], (n, _) => TreeItems.TryAddItems(n));
            }
            catch (OperationCanceledException)
            {
                // Cancelling the load operation ends the add quietly. The notebook record was
                // already created by AddRecord.
                return;
            }
        }
    }
}
