namespace OblaRo.ViewModels;

/// <summary>
/// A selectable record in a drop-down or menu, named after the record.
/// </summary>
public class RecordOption<TRecord> : Option<TRecord>
    where TRecord : class
{
    public RecordOption(TRecord value, Action<TRecord>? selectAction = null, Func<TRecord, bool>? predicate = null)
        : base(value, selectAction, predicate)
    {
    }
}

public static class RecordOption
{
    /// <summary>
    /// <paramref name="selectAction"/> runs when the option is picked; <paramref name="predicate"/>
    /// tells whether it is currently selected.
    /// </summary>
    public static RecordOption<TRecord> Create<TRecord>(TRecord value, Action<TRecord>? selectAction = null,
        Func<TRecord, bool>? predicate = null)
        where TRecord : class
        => new(value, selectAction, predicate);
}
