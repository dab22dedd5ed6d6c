using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class TimelineScriptsTabView : TabItemViewBase<ITimelineScriptsTabViewModel>
{
    #region Initializers

    /// <summary>
    /// Timeline scripts tab. Its content comes from the XAML and the base class.
    /// </summary>
    public TimelineScriptsTabView()
    {
        InitializeComponent();
    }
    #endregion
}
