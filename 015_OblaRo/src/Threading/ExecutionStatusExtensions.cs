namespace OblaRo.Threading;

public static class ExecutionStatusExtensions
{
    public static void ThrowIfCancellationRequested(this IExecutionStatus status)
        => status.CancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Sets progress to <paramref name="done"/> of <paramref name="total"/>, e.g. 3 of 4 gives
    /// 0.75; a total of zero or less leaves progress alone.
    /// </summary>
    public static void SetPercentComplete(this IExecutionStatus status, int done, int total)
    {
        if (total > 0)
            status.PercentComplete = (float)done / total;
    }
}
