/*
 * Root-records insertion message carrying newly inserted IL1Media items.
 */
namespace OblaRo.Messaging;

public class RootMediaInsertedMessage : RootRecordsInsertedMessage<IL1Media>
{
    public RootMediaInsertedMessage(IReadOnlyArray<IL1Media> value) : base(value)
    {
    }
}
