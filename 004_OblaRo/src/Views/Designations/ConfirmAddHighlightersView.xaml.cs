using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for ConfirmAddHighlightersView.xaml.
/// </summary>
[ServiceRegistration]
public partial class ConfirmAddHighlightersView : ConfirmAddHighlightersViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmAddHighlightersView"/> class.
    /// </summary>
    public ConfirmAddHighlightersView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="ConfirmAddHighlightersView"/> types.
/// </summary>
public abstract class ConfirmAddHighlightersViewBase : DialogViewBase<IConfirmAddHighlightersViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmAddHighlightersViewBase"/> class.
    /// </summary>
    protected ConfirmAddHighlightersViewBase()
    {
    }
}
