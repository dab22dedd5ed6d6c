/*
 * Root-records deletion message carrying the primary keys of deleted root media.
 */
namespace OblaRo.Messaging;

public class RootMediaDeletedMessage : RootRecordsDeletedMessage
{
    public RootMediaDeletedMessage(IReadOnlyArray<int> value) : base(value)
    {
    }
}
