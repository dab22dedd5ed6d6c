/*
 * Sidebar view model for designation scripts. It forbids drops at the tree root, enables Add with
 * its own caption, and leaves Bates numbers out of labels. Add creates a record and may then load
 * it into the tree.
 */
namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsSidebarViewModel), typeof(DesignationsSidebarViewModel))]
public class DesignationsSidebarViewModel
    : MediaSidebarViewModelBase<DesignationScript>, IDesignationsSidebarViewModel
{
    public DesignationsSidebarViewModel(IMediaTreeContext<DesignationScript> context)
        : base(context)
    {
        TreeRoot.IsDropAllowedInRoot = false;
        CanAdd = true;
        AddCaption = "New Designation List...";
    }

    /// <inheritdoc/>
    protected override MediaLabelField ExcludedLabelFields => MediaLabelField.BatesNumber;

    protected override async Task OnAdd()
    {
        var record = await AddRecord("New Designation List", "DL1");
        // A null record means AddRecord produced nothing, so there is nothing to load.
        if (record == null) {
            return;
        }

        // The new record is loaded into TreeItems here only when neither ShowAllRecords nor
        // AutoLoad is set. A cancelled load is swallowed, so the record still exists but is left
        // out of the tree.
        if (!ShowAllRecords && !AutoLoad) {
            try {
                using var token = ViewModelContext.LoadOp.CreateToken(false);
                await token.Run(record.AsReadOnlyArrayOf(), (r, s) => TreeItems.TryAddItems(r));
            }
            catch (OperationCanceledException) {
            }
        }
    }
}
