/*
 * Root-records insertion message carrying newly inserted Notebook records.
 */
namespace OblaRo.Messaging;

public class RootNotebooksInsertedMessage : RootRecordsInsertedMessage<Notebook>
{
    public RootNotebooksInsertedMessage(IReadOnlyArray<Notebook> value) : base(value)
    {
    }
}
