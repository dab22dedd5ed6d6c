/*
 * Tags each work result with a WorkResultType, fixed by the subclass constructor, so a consumer
 * can read ResultType and then cast to WorkPathResult for a path or WorkStatusResult for a status.
 */
namespace OblaRo.Threading;

public class WorkPathResult : WorkResult
{
    public WorkPathResult(string path) : base(WorkResultType.Path)
    {
        Path = path;
    }

    public string Path { get; }
}

public class WorkStatusResult : WorkResult
{
    public WorkStatusResult(string status) : base(WorkResultType.Status)
    {
        Status = status;
    }

    public string Status { get; }
}

public abstract class WorkResult
{
    protected WorkResult(WorkResultType resultType)
    {
        ResultType = resultType;
    }

    public WorkResultType ResultType { get; }
}
