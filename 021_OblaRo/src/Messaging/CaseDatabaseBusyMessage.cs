namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseDatabaseBusyMessage"/> message.
/// </summary>
public class CaseDatabaseBusyMessage : Message
{
    /// <summary>
    /// Carries no data; the message type alone signals the state.
    /// </summary>
    public CaseDatabaseBusyMessage()
    {
    }
}
