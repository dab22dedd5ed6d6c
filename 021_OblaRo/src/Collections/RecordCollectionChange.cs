namespace OblaRo.Collections;

/// <summary>
/// Represents a change made to a <see cref="IRecordCollection"/>.
/// </summary>
public abstract class RecordCollectionChange : ItemChange
{
    /// <inheritdoc />
    protected RecordCollectionChange(object item, ItemChangeType change, int previousIndex, int currentIndex)
        : base(item, change, previousIndex, currentIndex)
    {
    }

    /// <inheritdoc cref="Models.RecordKey"/>
    public abstract Models.RecordKey RecordKey { get; }
}
