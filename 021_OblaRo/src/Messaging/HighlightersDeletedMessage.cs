/*
 * Records-deleted message carrying the integer primary keys of removed highlighters.
 */
namespace OblaRo.Messaging;

public class HighlightersDeletedMessage : RecordsDeletedMessage
{
    public HighlightersDeletedMessage(IReadOnlyArray<int> keys) : base(keys)
    {
    }
}
