/*
 * Synchronous message carrying a batch of record-source activity entries.
 */
namespace OblaRo.Messaging;

public class UserActivityMessage : Message
{
    public UserActivityMessage(IReadOnlyArray<RecordSourceActivity> activity)
    {
        Activity = activity;
    }

    public IReadOnlyArray<RecordSourceActivity> Activity { get; }
}
