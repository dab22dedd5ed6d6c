using OblaRo.Logging;

namespace OblaRo.Services;

/// <summary>
/// The start-up hooks of error reporting: faults of tasks nobody awaited go to the log, and the
/// setting that allows automatic error reports is read through
/// <see cref="AutomaticErrorReportingProvider"/> at each report.
/// </summary>
public static class DiagnosticsBootstrapper
{
    static int _isLoggingUnobserved;

    /// <summary>Whether an error reporting client has been started for this run.</summary>
    public static bool IsInitialized { get; private set; }

    /// <summary>Tells, when asked, whether errors may be reported without asking the user.</summary>
    public static Func<bool>? AutomaticErrorReportingProvider { get; set; }

    /// <summary>
    /// Logs the exception of each task that faulted and was never awaited, and marks it observed.
    /// A second call adds nothing.
    /// </summary>
    public static void LogUnobservedTaskExceptions()
    {
        if (Interlocked.Exchange(ref _isLoggingUnobserved, 1) == 1)
            return;

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            e.SetObserved();
            Log.Handle(e.Exception, LogAspect.Other, suppressDialog: true);
        };
    }
}
