/*
 * Code-behind for the transcripts tab, typed to ITranscriptsTabViewModel; its constructor only
 * loads the markup and nothing more.
 */
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class TranscriptsTabView : TabItemViewBase<ITranscriptsTabViewModel>
{
    #region Initializers

    public TranscriptsTabView()
    {
        InitializeComponent();
    }

    #endregion
}
