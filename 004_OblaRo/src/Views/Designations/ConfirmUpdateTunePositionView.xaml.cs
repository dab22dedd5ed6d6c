using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for ConfirmUpdateTunePositionView.xaml.
/// </summary>
[ServiceRegistration]
public partial class ConfirmUpdateTunePositionView : ConfirmUpdateTunePositionViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmUpdateTunePositionView"/> class.
    /// </summary>
    public ConfirmUpdateTunePositionView()
    {
        // Message is a named XAML element, so it is only assigned once InitializeComponent has
        // run. Calling AutoFocusChild before this would pass null.
        InitializeComponent();

        this.AutoFocusChild(Message, 250);
    }
}

/// <summary>
/// Defines base class for all <see cref="ConfirmUpdateTunePositionView"/> types.
/// </summary>
public class ConfirmUpdateTunePositionViewBase : DialogViewBase<IConfirmUpdateTunePositionViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmUpdateTunePositionViewBase"/> class.
    /// </summary>
    public ConfirmUpdateTunePositionViewBase()
    {
    }
}
