using OblaRo.Data;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseUnavailableMessage"/> message.
/// </summary>
public class CaseUnavailableMessage : Message
{
    /// <summary>
    /// Initializes a new instance of <see cref="CaseUnavailableMessage"/>.
    /// </summary>
    /// <param name="cause">
    /// The <see cref="DatabaseUnavailableException"/> that caused the message.
    /// </param>
    /// <param name="isFromFailedAction">
    /// A value indicating whether the message results from a failed action.
    /// </param>
    public CaseUnavailableMessage( DatabaseUnavailableException cause, bool isFromFailedAction = false )
    {
        // Cause is stored as given. IsFromFailedAction defaults to false, so a publisher must pass
        // true itself when a failed action revealed the unavailability.
        this.Cause = cause;
        this.IsFromFailedAction = isFromFailedAction;
    }

    /// <summary>
    /// Gets the <see cref="DatabaseUnavailableException"/> that causes the message.
    /// </summary>
    public DatabaseUnavailableException Cause { get; }

    /// <summary>
    /// Gets a value indicating whether this message was published as a result of a failed action.
    /// </summary>
    public bool IsFromFailedAction { get; }
}
