using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class NotificationView : NotificationViewBase
{
    public NotificationView( )
    {
        InitializeComponent( );
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class NotificationViewBase : ViewBase<INotificationViewModel>
{
    protected NotificationViewBase( ) { }
}
