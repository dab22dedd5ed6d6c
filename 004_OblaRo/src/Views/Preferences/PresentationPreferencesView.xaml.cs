using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class PresentationPreferencesView : ScrollingViewBase<IPresentationPreferencesViewModel>
{
    #region Constructors

    public PresentationPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Event Handlers

    /// <summary>
    /// The wheel event is re-raised as a MouseWheel on the ScrollViewer and the original is marked
    /// handled, so inner controls can't swallow page scrolling. The sender must be a ScrollViewer,
    /// or the cast throws.
    /// </summary>
    private void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = e.Source,
        };

        ((ScrollViewer)sender).RaiseEvent(eventArg);
        e.Handled = true;
    }

    #endregion Event Handlers
}
