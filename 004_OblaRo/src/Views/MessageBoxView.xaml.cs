/*
 * Message box dialog: the constructor asks AutoFocusChild to focus the Message element, passing
 * 250, and link clicks reach HandleLink only when the view model is the concrete
 * MessageBoxViewModel.
 */
using System.Windows;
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

    private void HandleLinkClick( object sender, RoutedEventArgs e ) => ( ViewModel as MessageBoxViewModel )?.HandleLink( );
}

public class MessageBoxViewBase : DialogViewBase< IMessageBoxViewModel >
{
    public MessageBoxViewBase( ) { }
}
