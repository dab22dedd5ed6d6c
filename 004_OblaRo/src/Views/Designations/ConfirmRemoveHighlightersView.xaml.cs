using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for ConfirmRemoveHighlightersView.xaml.
/// </summary>
[ServiceRegistration]
public partial class ConfirmRemoveHighlightersView : ConfirmRemoveHighlightersViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmRemoveHighlightersView"/> class.
    /// </summary>
    public ConfirmRemoveHighlightersView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="ConfirmRemoveHighlightersView"/> types.
/// </summary>
public abstract class ConfirmRemoveHighlightersViewBase : DialogViewBase<IConfirmRemoveHighlightersViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmRemoveHighlightersViewBase"/> class.
    /// </summary>
    protected ConfirmRemoveHighlightersViewBase()
    {
    }
}
