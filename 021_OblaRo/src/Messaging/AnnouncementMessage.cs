namespace OblaRo.Messaging;

/// <summary>
/// Priority honored by the user's optional screen-reader status messages.
/// </summary>
public enum AnnouncementPriority
{
    /// <summary>
    /// Ordinary transient status.
    /// </summary>
    Status,

    /// <summary>
    /// Rare action-confirmation, persistent-status, or required-acknowledgment use;
    /// announced ahead of ordinary status text.
    /// </summary>
    Important,

    /// <summary>
    /// Reserved for critical prompts and problems; use sparingly.
    /// </summary>
    Error,

    /// <summary>
    /// Below ordinary status, such as a mode change; announced after everything else.
    /// </summary>
    Low,

    /// <summary>
    /// The WPF announcer's name for <see cref="Status"/>.
    /// </summary>
    Normal = Status,

    /// <summary>
    /// The WPF announcer's name for <see cref="Important"/>.
    /// </summary>
    High = Important,
}

/// <summary>
/// Explicitly requests that the user's Status announcement preference announce
/// its text.
/// </summary>
public sealed class AnnouncementMessage : Message
{
    /// <summary>
    /// Status is the default, so only callers that explicitly pass a higher priority get ahead of
    /// ordinary status text.
    /// </summary>
    public AnnouncementMessage(string text, AnnouncementPriority priority = AnnouncementPriority.Status)
    {
        Text = text;
        Priority = priority;
    }

    public string Text { get; }

    public AnnouncementPriority Priority { get; }
}
