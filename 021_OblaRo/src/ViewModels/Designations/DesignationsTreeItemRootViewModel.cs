/*
 * Root item of the designations tree. It builds on the shared designations tree item, keeps the
 * record source passed to it, and switches off automatic loading of the root. It also reports that
 * drops into the root are not allowed.
 */
using OblaRo.Data;


#nullable enable

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsTreeItemRootViewModel))]
public class DesignationsTreeItemRootViewModel : DesignationsTreeItemViewModel, IDesignationsTreeItemRootViewModel
{
    public DesignationsTreeItemRootViewModel(IRecordSource recordSource, System.Func<string, OblaRo.IO.IFilesystemItem> filesystemItemFactory,
        OblaRo.Media.IMediaProvider mediaProvider, OblaRo.Transcripts.ITranscriptToolkit transcriptToolkit, OblaRo.Media.IPdfToolkit pdfToolkit,
        IDataContext dataContext, OblaRo.ViewModels.MediaTrees.IMediaTreeContext treeContext, ITreeItemContext viewModelContext)
        : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, treeContext, viewModelContext)
    {
        RecordSource = recordSource;
        AutoLoadRoot = false;
    }

    public void RefreshSorter()
    { }

    public bool IsDropAllowedInRoot
    {
        get => false;
        // Assigned values are discarded, so the property reads false whatever a caller sets.
        set { }
    }

    public IRecordSource RecordSource { get; }
}
