/*
 * New-case dialog whose Browse button starts the view model's folder-browse task and hands that
 * task to HandleFaulted with the View log aspect; a null view model makes the click do nothing.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class NewCaseView : NewCaseViewBase
{
    public NewCaseView( )
    {
        InitializeComponent( );
    }

    private void HandleBrowseClick( object sender, RoutedEventArgs e )
    {
        ViewModel?.BrowseForCaseFolder( ).HandleFaulted( LogAspect.View );
    }
}

public abstract class NewCaseViewBase : DialogViewBase<INewCaseViewModel>
{
    protected NewCaseViewBase( ) { }
}
