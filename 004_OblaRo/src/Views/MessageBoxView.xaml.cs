using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class MessageBoxView : MessageBoxViewBase
{
    public MessageBoxView( )
    {
        InitializeComponent( );
        this.AutoFocusChild( Message, 250 );
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public class MessageBoxViewBase : DialogViewBase< IMessageBoxViewModel >
{
    public MessageBoxViewBase( ) { }
}
