/*
 * Top-level tree over designation scripts. Its constructor sets the shared context's selection
 * mode to none, so no tree item can be selected. It also stores the transcript toolkit it is
 * given, for public read access, and names the tree "Designation Lists".
 */
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;


namespace OblaRo.ViewModels.Designations;

/// <summary>The tree of designation lists; items are not selectable.</summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsTreeViewModel))]
public class DesignationsTreeViewModel : MediaTreeViewModelBase<DesignationScript>, IDesignationsTreeViewModel
{
    public DesignationsTreeViewModel(OblaRo.Transcripts.ITranscriptToolkit transcriptToolkit,
        IMediaTreeContext<IDesignationsTreeItemRootViewModel, DesignationScript, IDesignationsTreeItemViewModel> viewModelContext)
        : base(viewModelContext)
    {
        viewModelContext.SelectionMode = TreeSelectionMode.None;
        TranscriptToolkit = transcriptToolkit;
        DisplayName = "Designation Lists";
    }

    public ITranscriptToolkit TranscriptToolkit { get; }
}
