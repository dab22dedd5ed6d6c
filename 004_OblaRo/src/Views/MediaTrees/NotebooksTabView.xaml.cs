/*
 * Code-behind for the notebooks tab, typed to INotebooksTabViewModel; its constructor only loads
 * the markup.
 */
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class NotebooksTabView : TabItemViewBase<INotebooksTabViewModel>
{
    #region Initializers

    public NotebooksTabView()
    {
        InitializeComponent();
    }

    #endregion
}
