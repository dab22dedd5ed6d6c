using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo;

/// <summary>Presents an actionable description of a startup failure.</summary>
internal static class StartupFailure
{
    /// <summary>The title of every failure notice.</summary>
    internal const String Caption = "OblaRo";

    /// <summary>
    /// HRESULT values compared against Exception.HResult. The unchecked cast keeps the high bit, so
    /// each value becomes a negative Int32 and matches the signed HResult property directly.
    /// </summary>
    private const Int32 AccessDisabledNoSaferUiByPolicy = unchecked((Int32) 0x80070312);
    private const Int32 AccessDisabledByPolicy = unchecked((Int32) 0x800704EC);
    private const Int32 SystemIntegrityPolicyViolation = unchecked((Int32) 0x800711C7);
    private const Int32 VirusInfected = unchecked((Int32) 0x800700E1);

    /// <summary>
    /// Volatile because it is written by whichever thread calls Show and read by the
    /// unhandled-exception handler, which may run on any thread. Only the most recent failure is
    /// kept.
    /// </summary>
    private static volatile Exception? _shown;
    /// <summary>
    /// An Int32 rather than a Boolean so Interlocked.Exchange can flip it: 1 while subscribed, 0
    /// otherwise.
    /// </summary>
    private static Int32 _isWatching;

    /// <summary>Presents <paramref name="exception"/>, describing a blocked assembly load in actionable terms.</summary>
    internal static void Show(Exception exception, Window? owner = null)
    {
        // Marked before the box is shown, so the exception is still skipped by the
        // unhandled-exception handler if the caller rethrows it, even when the box itself fails.
        MarkShown(exception);

        try
        {
            if (owner is { IsVisible: true })
                _ = System.Windows.MessageBox.Show(owner, Describe(exception), Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                _ = System.Windows.MessageBox.Show(Describe(exception), Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
            // failure UI is best-effort; the host will stop regardless
        }
    }

    /// <summary>Subscribes to uncaught exceptions of any thread, presenting those not already shown.</summary>
    internal static void Watch()
    {
        // The exchange makes repeated or racing calls subscribe only once, so a failure is never
        // presented twice.
        if (Interlocked.Exchange(ref _isWatching, 1) == 1)
            return;

        AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
    }

    /// <summary>Unsubscribes after startup, because the failure latch does not span the application's lifetime.</summary>
    internal static void StopWatching()
    {
        // Only the call that actually cleared the flag unsubscribes, which keeps subscribe and
        // unsubscribe paired.
        if (Interlocked.Exchange(ref _isWatching, 0) == 0)
            return;

        AppDomain.CurrentDomain.UnhandledException -= HandleUnhandledException;
    }

    private static void HandleUnhandledException(Object sender, UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as Exception;

        // Under a debugger the exception is left to the debugger. ExceptionObject need not be an
        // Exception, and then the cast yields null.
        if (Debugger.IsAttached || exception == null || WasShown(exception))
            return;

        Show(exception);
    }

    /// <summary>Records the most recently presented failure.</summary>
    internal static void MarkShown(Exception exception) => _shown = exception;

    /// <summary>Whether the failure was presented by <see cref="Show"/> before reaching the unhandled exception event.</summary>
    internal static Boolean WasShown(Exception exception)
    {
        var shown = _shown;

        // The inner chain is walked because the exception reaching the handler may wrap the one
        // already shown. The loop ends at once when nothing has been shown.
        for (var current = exception; current != null && shown != null; current = current.InnerException)
            if (ReferenceEquals(current, shown))
                return true;

        return false;
    }

    /// <summary>
    /// Runs <paramref name="start"/> once <paramref name="setup"/> completes, but not if it faults.
    /// </summary>
    internal static async Task StartAfter(Task setup, Action start, Action<Exception>? report)
    {
        try
        {
            // ConfigureAwait(false) means start runs on a pool thread rather than the caller's
            // context.
            await setup.ConfigureAwait(false);
        }
        catch (Exception exception) when (report != null)
        {
            // Without a reporter the filter does not match, so the fault propagates to the caller
            // and start is not run.
            report(exception);

            return;
        }

        start();
    }

    /// <summary>Describes a failure for the person who must act on it.</summary>
    internal static String Describe(Exception exception)
    {
        var failure = FindLoadFailure(exception);

        if (failure == null)
        {
            // The innermost exception usually carries the most specific message.
            var exc = exception.GetBaseException();

            return "OblaRo can't start because of an unexpected error."
                   + Str.Nl2 + exc.Message
                   + Str.Nl2 + "If this keeps happening, please reinstall the application or contact OblaRo Support for assistance."
                   + Str.Nl2 + Details(exc);
        }

        var fileName = GetFileName(failure);

        if (IsBlockedBySecurityPolicy(failure))
            return "OblaRo can't start because Windows blocked one of its files from loading."
                   + (fileName == null ? String.Empty : Str.Nl2 + fileName)
                   + Str.Nl2 + "A security policy or security software on this computer is preventing the file from being used. This is usually an application control policy (such as AppLocker) set up by your organization."
                   + Str.Nl2 + "Please ask your IT administrator to allow all of the files in OblaRo's installation folder, and then start OblaRo again."
                   + Str.Nl2 + Details(failure);

        return "OblaRo can't start because one of its files could not be loaded."
               + Str.Nl2 + (fileName ?? failure.Message)
               + Str.Nl2 + "Please reinstall the application or contact OblaRo Support for assistance."
               + Str.Nl2 + Details(failure);
    }

    /// <summary>Finds the file-load failure, since an assembly failure arrives possibly unwrapped or aggregated.</summary>
    internal static Exception? FindLoadFailure(Exception? exception)
    {
        // Breadth-first, so the load failure closest to the top is returned first.
        var queue = new Queue<Exception>();
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);

        if (exception != null)
            queue.Enqueue(exception);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            if (!visited.Add(current))
                continue;

            if (current is FileLoadException or FileNotFoundException or BadImageFormatException or DllNotFoundException)
                return current;

            // An aggregate's InnerException is also one of its InnerExceptions, so it is queued
            // twice; the visited set skips the duplicate.
            if (current is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    queue.Enqueue(inner);
            else if (current is ReflectionTypeLoadException reflection)
                foreach (var inner in reflection.LoaderExceptions.OfType<Exception>())
                    queue.Enqueue(inner);

            if (current.InnerException != null)
                queue.Enqueue(current.InnerException);
        }

        return null;
    }

    /// <summary>Whether Windows rejected the load as policy rather than as a defect in the file.</summary>
    internal static Boolean IsBlockedBySecurityPolicy(Exception exception)
        => exception.HResult == AccessDisabledNoSaferUiByPolicy
           || exception.HResult == AccessDisabledByPolicy
           || exception.HResult == SystemIntegrityPolicyViolation
           || exception.HResult == VirusInfected;

    private static String? GetFileName(Exception failure)
    {
        var name = failure is FileLoadException fileLoad ? fileLoad.FileName
                   : failure is FileNotFoundException fileNotFound ? fileNotFound.FileName
                   : failure is BadImageFormatException badImage ? badImage.FileName
                   : null;

        // A blank name counts as absent, so Describe falls back to the exception message.
        return String.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// X8 prints the HResult as eight uppercase hex digits, for example -1 as 0xFFFFFFFF.
    /// </summary>
    private static String Details(Exception exception) => $"Details: {exception.GetType().Name} (0x{exception.HResult:X8})";
}
