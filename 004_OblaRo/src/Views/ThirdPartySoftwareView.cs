/*
 * Code-behind for a dialog listing third-party software, where a button click in a list item asks
 * the view model to show that item's license. The abstract base closes DialogViewBase over
 * IThirdPartySoftwareViewModel so the partial XAML class gets a typed ViewModel.
 */
using System.Windows;
using System.Windows.Markup;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
  /// <summary>
  /// ThirdPartySoftwareView.xaml の相互作用ロジック
  /// </summary>
  [ServiceRegistration]
  public partial class ThirdPartySoftwareView : ThirdPartySoftwareViewBase
  {
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ThirdPartySoftwareView"/> class.
    /// </summary>
    public ThirdPartySoftwareView()
    {
      IsAutoScaleEnabled = false;
      InitializeComponent();
    }

    #endregion
    private void ShowLicense_Click(object sender, RoutedEventArgs e)
    {
      // The button's DataContext is the list item; if it is not a ThirdPartySoftware, or no view
      // model of the expected type is attached, the click does nothing.
      if ((e.Source as System.Windows.Controls.Button)?.DataContext is ThirdPartySoftware thirdPartySoftware && ViewModel is IThirdPartySoftwareViewModel vm)
      {
        vm.ShowLicense(thirdPartySoftware);
      }
    }

  }

  /// <summary>
  /// ThirdPartySoftwareViewBase
  /// </summary>
  public abstract class ThirdPartySoftwareViewBase : DialogViewBase<IThirdPartySoftwareViewModel>
  {
    protected ThirdPartySoftwareViewBase()
    {
    }
  }

}
