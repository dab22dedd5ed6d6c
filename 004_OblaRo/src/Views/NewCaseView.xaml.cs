using OblaRo.Attributes;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class NewCaseView : NewCaseViewBase
{
    public NewCaseView( )
    {
        InitializeComponent( );
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class NewCaseViewBase : DialogViewBase<INewCaseViewModel>
{
    protected NewCaseViewBase( ) { }
}
