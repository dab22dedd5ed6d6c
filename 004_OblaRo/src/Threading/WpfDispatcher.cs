/*
 * Starts background threads that each run a WPF dispatcher loop, keeps every started dispatcher
 * and its thread in a shared locked list, and shuts them all down on request. Start blocks until
 * the new thread has created its dispatcher and handed it back, then wraps it. Unhandled
 * exceptions on those dispatchers are logged and marked handled so the loop keeps running.
 */
namespace OblaRo.Threading;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;

public class WpfDispatcher : DispatcherProxy, IDispatcher
{
    public WpfDispatcher(Dispatcher dispatcher, bool dispatchSynchronouslyWhenSynchronized = false)
        : base(dispatcher, dispatchSynchronouslyWhenSynchronized)
    {
    }

    /// <summary>
    /// Starts a new thread and WPF dispatcher with the given name.
    /// </summary>
    public static WpfDispatcher Start(string name) => new(StartDispatcher(name));

    protected static Dispatcher StartDispatcher() => StartDispatcher(null);

    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "This is OK - if the dispatcher thread fails then the application is not viable.")]
    protected static Dispatcher StartDispatcher(string name)
    {
        var tcs = new TaskCompletionSource<Dispatcher>();
        var t = new Thread(ThreadProc)
        {
            Name = string.IsNullOrWhiteSpace(name) ? "OblaRo Dispatcher Thread" : name,
        };

        if (OperatingSystem.IsWindows())
        {
            // WPF dispatcher threads need a single-threaded apartment, and this call is made only
            // on Windows.
            t.SetApartmentState(ApartmentState.STA);
        }

        t.IsBackground = true;
        t.Start();
        // Blocks the caller until ThreadProc has published its dispatcher through the completion
        // source.
        var d = tcs.Task.Result;
        lock (_started)
        {
            _started.Add((d, t));
        }

        return d;

        void ThreadProc()
        {
            try
            {
                var d = Dispatcher.CurrentDispatcher;
                d.UnhandledException += HandleDispatcherUnhandledException;
                tcs.SetResult(d);
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
                Log.Error($"A fatal error has brought down a thread dispatcher." + Str.Nl2 + "This is bad. Please report the error and close and relaunch the app.");
            }
        }
    }

    public static void ShutdownAll(TimeSpan? totalTimeout = null)
    {
        (Dispatcher dispatcher, Thread thread)[] items;
        lock (_started)
        {
            items = _started.ToArray();
            // The list is copied and cleared under the lock, so shutdown and joining happen
            // outside it and a later call finds nothing left to stop.
            _started.Clear();
        }

        foreach (var (dispatcher, _) in items)
        {
            dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        }

        // All threads share one deadline. With the default 3 seconds, if the first thread takes 2
        // seconds to join, the next gets about 1 second; once the deadline passes, the remaining
        // threads only get a warning.
        var deadline = DateTime.UtcNow + (totalTimeout ?? TimeSpan.FromSeconds(3));

        foreach (var (_, thread) in items)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero || !thread.Join(remaining))
            {
                Log.Warning($"Dispatcher thread '{thread.Name}' did not shut down cleanly.");
            }
        }
    }

    private static readonly List<(Dispatcher dispatcher, Thread thread)> _started = [];

    private static void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            if (Debugger.IsAttached && e.Exception is InvalidOperationException ioe && ioe.Message.StartsWith("The visual tree has been changed "))
            {
                return;
            }

            Log.Handle(e.Exception);
        }
        finally
        {
            // The exception is marked handled in finally, so the dispatcher loop survives even
            // when logging throws.
            e.Handled = true;
        }
    }
}
