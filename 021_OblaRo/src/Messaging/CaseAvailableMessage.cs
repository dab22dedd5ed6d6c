namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseAvailableMessage"/> message.
/// </summary>
public class CaseAvailableMessage : Message
{
    /// <summary>
    /// Carries no data; the message type alone signals the state.
    /// </summary>
    public CaseAvailableMessage()
    {
    }
}
