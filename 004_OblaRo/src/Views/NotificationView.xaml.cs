/*
 * Forwards notification button clicks to the view model. Cancel and MarkAsRead go through the
 * interface, while opening the output folder and dismissing need the concrete
 * NotificationViewModel.
 */
using System.Windows;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class NotificationView : NotificationViewBase
{
    public NotificationView( )
    {
        InitializeComponent( );
    }

    /// <summary>
    /// With any other INotificationViewModel implementation this is null, so the output-folder and
    /// dismiss clicks do nothing.
    /// </summary>
    private NotificationViewModel? Model => ViewModel as NotificationViewModel;

    private void HandleOpenOutputFolderClick( object sender, RoutedEventArgs e ) => Model?.OpenOutputFolder( );

    private void HandleCancelClick( object sender, RoutedEventArgs e ) => ViewModel?.Cancel( );

    private void HandleMarkAsReadClick( object sender, RoutedEventArgs e ) => ViewModel?.MarkAsRead( );

    private void HandleDismissClick( object sender, RoutedEventArgs e ) => Model?.Dismiss( );
}

public abstract class NotificationViewBase : ViewBase<INotificationViewModel>
{
    protected NotificationViewBase( ) { }
}
