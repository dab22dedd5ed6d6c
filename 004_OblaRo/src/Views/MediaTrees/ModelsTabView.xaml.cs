/*
 * Code-behind for the models tab, typed to IModelsTabViewModel; its constructor only loads the
 * markup.
 */
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class ModelsTabView : TabItemViewBase<IModelsTabViewModel>
{
    #region Initializers

    public ModelsTabView()
    {
        InitializeComponent();
    }

    #endregion
}
