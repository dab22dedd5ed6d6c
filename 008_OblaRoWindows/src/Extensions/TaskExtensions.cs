/*
 * Lets a DispatcherOperation use the Task HandleFaulted extension, doing nothing when the
 * operation or its task is null.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OblaRo.Windows.Extensions
{
    public static class TaskExtensions
    {
        public static void HandleFaulted(this DispatcherOperation d, LogAspect aspect = AllLogAspects.Client) => d?.Task?.HandleFaulted(aspect);
    }
}
