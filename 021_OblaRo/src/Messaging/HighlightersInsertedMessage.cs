/*
 * Records-inserted message carrying newly inserted Highlighter records.
 */
namespace OblaRo.Messaging;

public class HighlightersInsertedMessage : RecordsInsertedMessage<Highlighter>
{
    public HighlightersInsertedMessage(IReadOnlyArray<Highlighter> value) : base(value)
    {
    }
}
