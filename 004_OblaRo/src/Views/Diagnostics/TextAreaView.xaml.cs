using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for TextAreaView.xaml.
/// </summary>
[ServiceRegistration]
public partial class TextAreaView : TextAreaViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TextAreaView"/> class.
    /// </summary>
    public TextAreaView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="TextAreaView"/> types.
/// </summary>
public abstract class TextAreaViewBase : DialogViewBase<ITextAreaViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TextAreaViewBase"/> class.
    /// </summary>
    protected TextAreaViewBase()
    {
    }
}
