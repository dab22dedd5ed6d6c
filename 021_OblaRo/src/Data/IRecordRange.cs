namespace OblaRo.Data;

/// <summary>
/// Which records a query returns: a filter, an order and a window of the results.
/// </summary>
public interface IRecordRange
{
    IRecordFilter Filter { get; set; }

    IRecordOrder Order { get; set; }

    int ExpectedCount { get; set; }

    /// <summary>
    /// The number of leading results left out.
    /// </summary>
    int Skip { get; set; }

    /// <summary>
    /// The most results returned (<see cref="int.MaxValue"/> for all).
    /// </summary>
    int MaxCount { get; set; }

    bool HasFilter { get; }

    bool HasOrder { get; }

    bool HasMaxCount { get; }

    /// <summary>
    /// Whether the query reports its progress (which costs a count first).
    /// </summary>
    bool IsLongRunning { get; set; }

    RecordRange Clone(bool deepCopy = false);
}
