/*
 * Root-records deletion message carrying the primary keys of deleted notebooks.
 */
namespace OblaRo.Messaging;

public class RootNotebooksDeletedMessage : RootRecordsDeletedMessage
{
    public RootNotebooksDeletedMessage(IReadOnlyArray<int> value) : base(value)
    {
    }
}
