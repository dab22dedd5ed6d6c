/*
 * Runs each task synchronously on whichever thread queues or inlines it, so work scheduled here
 * never waits in a queue and never runs concurrently.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
  public sealed class CurrentThreadTaskScheduler : TaskScheduler
  {
    protected override void QueueTask(Task task) => TryExecuteTask(task);
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);
    protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    public override int MaximumConcurrencyLevel => 1;

    public static CurrentThreadTaskScheduler Default { get; } = new CurrentThreadTaskScheduler();
  }
}
