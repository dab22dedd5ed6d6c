/*
 * Holds one feedback submission with its text, contact and licence identifiers, kind, optional
 * system, error and log attachments, and creation time.
 */
namespace OblaRo.Logging;

public sealed record Feedback(
    string Id,
    string Title,
    string Content,
    string Email,
    bool FollowUpRequested,
    string LicenseKey,
    string InstallationId,
    string InstanceId,
    string KindName,
    FeedbackKind Kind,
    SystemReport? SystemReport,
    ErrorReport? ErrorReport,
    LogArchive? LogArchive,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Shared instance with empty text fields, General kind, no attachments and
    /// DateTimeOffset.MinValue as its time.
    /// </summary>
    public static Feedback Empty { get; } = new("FBK-XXXX-XXXX", string.Empty, string.Empty, string.Empty, false, string.Empty, string.Empty, string.Empty, string.Empty, FeedbackKind.General, null, null, null, DateTimeOffset.MinValue);
}
