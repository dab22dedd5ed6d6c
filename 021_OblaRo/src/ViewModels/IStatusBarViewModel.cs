using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Presentation.Interaction.HighlightSnap;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for a status bar of an application screen.
/// </summary>
public interface IStatusBarViewModel : IViewModel
{
    /// <summary>
    /// Clears all the notification messages.
    /// </summary>
    void ClearNotifications();

    /// <summary>
    /// Marks all notification messages as read.
    /// </summary>
    void MarkNotificationsRead();

    /// <summary>
    /// Gets a collection of all the application notifications.
    /// </summary>
    IReadOnlyObservableList<NotificationMessage> Notifications { get; }

    /// <summary>
    /// Gets the most recently created notification.
    /// </summary>
    NotificationMessage TopNotification { get; }

    /// <summary>
    /// Gets the key-hook service used to display keyboard modifier state.
    /// </summary>
    IKeyHookService KeyHookService { get; }

    /// <summary>
    /// Gets or sets whether the notification panel is open (expanded popup).
    /// </summary>
    bool IsNotificationPanelOpen { get; set; }

    /// <summary>
    /// Gets the current snap indicator, or null when no snap is active.
    /// </summary>
    HighlightSnapIndicator SnapIndicator { get; }
} // interface IStatusBarViewModel
