using System;
using OblaRo.Collections;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// A base splash screen view model for native clients.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ISplashScreenViewModel))]
public class SplashScreenViewModel : SplashScreenViewModelBase, ISplashScreenViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SplashScreenViewModelBase"/> class.
    /// </summary>
    /// <param name="licenseService">The license service.</param>
    /// <param name="updater">The updates service.</param>
    /// <param name="showcase">The showcase files manager.</param>
    /// <param name="showcasePlayerFactory">A factory for showcase player view models.</param>
    /// <param name="viewModelContext">The application context.</param>
    public SplashScreenViewModel(ILicenseService licenseService, IUpdatesService updater, IShowcaseService showcase,
        Func<IShowcasePlayerViewModel> showcasePlayerFactory,
        IViewModelContext viewModelContext) : base(licenseService, updater, showcase, showcasePlayerFactory, viewModelContext)
    {
        // The singleton is reused, so the recent cases pane is reselected here and again each time
        // the view appears.
        IsRecentCasesPaneActive = true;
        // Registered once for the singleton's lifetime, so notifications arrive even while the
        // splash screen is hidden.
        OblaRoContext.AppMessenger.Register<NotificationMessage>(this, HandleNotificationMessage);
    }

    #region Properties

    private string? _notificationMessage;

    /// <summary>
    /// Gets or sets the notification message to show on the splash screen.
    /// </summary>
    public string? NotificationMessage
    {
        get => _notificationMessage;
        set => Notifier.SetProperty(ref _notificationMessage, value);
    }
    #endregion

    #region Methods

    /// <inheritdoc/>
    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        IsRecentCasesPaneActive = true;
    }

    private void HandleNotificationMessage(object? sender, NotificationMessage notification)
    {
        // Ensure the message is not already expired
        Guard.IsNotNull(notification);
        if (notification.IsExpired)
            return;

        // Subscribing and then checking again covers a notification that expires between the first
        // check and the subscription; otherwise its Expired event would never reach this handler
        // and the text would stay.
        notification.Expired += HandleMessageExpired;

        if (notification.IsExpired)
        {
            // Check again in case the message just expired
            notification.Expired -= HandleMessageExpired;
            return;
        }

        NotificationMessage = notification.Message;
    }

    private void HandleMessageExpired(object? sender, EventArgs e)
    {
        var message = (NotificationMessage)sender!;
        // Unsubscribes so the notification no longer references this view model.
        message.Expired -= HandleMessageExpired;

        // Clears only if this notification's text is still shown, so a newer notification is not
        // wiped; a different notification with the same text is cleared too.
        if (NotificationMessage == message.Message)
        {
            NotificationMessage = null;
        }
    }
    #endregion
}
