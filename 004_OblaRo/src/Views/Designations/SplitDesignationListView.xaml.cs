/*
 * Dialog view for ISplitDesignationListViewModel that only loads its XAML, registered with
 * CreationPolicy.Isolated.
 */
namespace OblaRo.Views.Designations;

using ViewModels.Designations;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class SplitDesignationListView : SplitDesignationListViewBase
{
    #region Construction

    public SplitDesignationListView() => InitializeComponent();

    #endregion
}
