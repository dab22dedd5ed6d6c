using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AddLinkView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AddLinkView : AddLinkViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AddLinkView"/> class.
    /// </summary>
    public AddLinkView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="AddLinkView"/> types.
/// </summary>
public abstract class AddLinkViewBase : DialogViewBase<IAddLinkViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AddLinkViewBase"/> class.
    /// </summary>
    protected AddLinkViewBase()
    {
    }
}
