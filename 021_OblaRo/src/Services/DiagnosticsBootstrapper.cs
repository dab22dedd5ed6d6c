using OblaRo.Logging;
using Sentry;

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
    /// Starts Sentry with the DSN of the SENTRY_DSN environment variable, which the SDK reads; without
    /// one it stays off. Each report goes only when <see cref="AutomaticErrorReportingProvider"/> allows.
    /// </summary>
    public static void InitSentry()
    {
        if (IsInitialized || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SENTRY_DSN")))
            return;

        SentrySdk.Init(o => o.SetBeforeSend((e, _) =>
            AutomaticErrorReportingProvider?.Invoke() == true ? e : null));
        IsInitialized = SentrySdk.IsEnabled;
    }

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
