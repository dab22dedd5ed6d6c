/*
 * Named source exposing a work list and dispatcher, plus a call that destroys tokens.
 */
namespace OblaRo.Threading;

public interface IExecutionTokenSource
{
    void DestroyToken(ExecutionToken token);

    string Name { get; }
    IWorkList WorkList { get; }
    IDispatcher Dispatcher { get; }
}
