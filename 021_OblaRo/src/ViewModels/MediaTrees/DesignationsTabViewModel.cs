/*
 * Designations tab view model. It registers four local filters: designation lists, designations,
 * and pages and annotations linked to designation scripts. It exposes an import parameter fixed to
 * the designation-script format and opens the designations sidebar through its sidebar command.
 * Bates numbers are left out of labels, as in the sidebar.
 */
using OblaRo.IO.Import;
namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsTabViewModel))]
public class DesignationsTabViewModel
    : MediaTabViewModelBase<DesignationScript, IDesignationsSidebarViewModel>, IDesignationsTabViewModel
{
    public DesignationsTabViewModel(IMediaTreeContext<DesignationScript> mediaTreeContext)
        : base(mediaTreeContext)
    {
        LocalFilters.AddRange([
            Option.Create<RecordSearchFilter>("Designation Lists", new(MediaType.DesignationScript), false),
            Option.Create<RecordSearchFilter>("Designations", new(MediaType.DesignationSegment, MediaType.DesignationScript), false),
            Option.Create<RecordSearchFilter>("Linked Pages", new(MediaType.Page, MediaType.DesignationScript, true), false),
            Option.Create<RecordSearchFilter>("Linked Annotations", new(MediaType.Annotation, MediaType.DesignationScript, true), false)
        ]);
    }

    /// <summary>
    /// Holds the parameter for importing designation scripts from a file
    /// </summary>
    public ImportCommandParameter ImportDesignationsCommandParameter { get; } = new() {
        Format = ImportFormat.DesignationScripts
    };

    /// <summary>
    /// Add creates a record with the same two arguments the sidebar uses. Unlike the sidebar, the
    /// tab never loads the new record into the tree itself.
    /// </summary>
    protected override Task OnAdd() => AddRecord("New Designation List", "DL1");

    /// <inheritdoc/>
    protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand() => Commands.ShowDesignationsSidebar;

    /// <inheritdoc/>
    protected override MediaLabelField ExcludedLabelFields => MediaLabelField.BatesNumber;
}
