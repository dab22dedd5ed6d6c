namespace OblaRo.Threading;

public static class ExecutionStatusExtensions
{
    public static void ThrowIfCancellationRequested(this IExecutionStatus status)
        => status.CancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Sets progress to <paramref name="done"/> of <paramref name="total"/>, e.g. 3 of 4 gives
    /// 0.75; a total of zero or less leaves progress alone.
    /// </summary>
    public static void SetPercentComplete(this IExecutionStatus status, float done, float total)
    {
        if (total > 0)
            status.PercentComplete = done / total;
    }

    public static void SetPercentComplete(this IExecutionStatus status, float percentComplete)
        => status.PercentComplete = percentComplete;

    /// <summary>
    /// A status whose 0 to 1 progress fills the next <paramref name="length"/> of this one, from
    /// where its progress stands now; e.g. at 0.2, ToRange(0.5f) reports into 0.2 to 0.7.
    /// </summary>
    public static IExecutionStatus ToRange(this IExecutionStatus status, float length)
        => status.ToRange(status.PercentComplete, status.PercentComplete + length);

    /// <summary>
    /// A status whose 0 to 1 progress fills <paramref name="begin"/> to <paramref name="end"/> of this one.
    /// </summary>
    public static IExecutionStatus ToRange(this IExecutionStatus status, float begin, float end)
        => new ExecutionStatusProgressScope(status, new Range(begin, end));

    /// <summary>
    /// A status that shares this one's cancellation and messages but moves none of its progress.
    /// </summary>
    public static IExecutionStatus ToEmptyRange(this IExecutionStatus status)
        => status.ToRange(0);
}
