namespace OblaRo.Views.Designations;

using ViewModels.Designations;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class RemoveDesignationOverlapsView : RemoveDesignationOverlapsViewBase
{
    #region Construction

    /// <summary>
    /// The view is built from markup; its dialog behaviour comes from the base class.
    /// </summary>
    public RemoveDesignationOverlapsView() => InitializeComponent();

    #endregion
}
