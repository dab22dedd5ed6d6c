/*
 * Forwards app context, error messages and user feedback to the Sentry SDK. AppDiagnostics
 * implements each IAppDiagnostics call with a static SentrySdk call and keeps no state of its own.
 * Tags from SetAppContext stay on the shared scope and so mark later events, while tags and extras
 * set in LogError and CaptureFeedback apply to that one event.
 */
namespace OblaRo.Logging;

public enum FeedbackKind
{
    General,
    BugReport,
    FeatureRequest,
}

public interface IAppDiagnostics
{
    void SetAppContext(AppDiagnosticsContext context);
    void LogError(string message, LogAspect aspect, Dictionary<string, string>? attributes = null);
    void CaptureFeedback(Feedback feedback);
}

/// <summary>
/// Sends errors and feedback to the error reporting client that <see cref="Services.DiagnosticsBootstrapper"/>
/// starts; while it is not started, nothing is sent.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IAppDiagnostics))]
public class AppDiagnostics : IAppDiagnostics
{
    /// <summary>
    /// Sets tags on the SDK's shared scope, so app name and version ride along on every later error
    /// and feedback event.
    /// </summary>
    public void SetAppContext(AppDiagnosticsContext context) => Sentry.SentrySdk.ConfigureScope(scope =>
    {
        scope.SetTag("app", context.AppName);
        scope.SetTag("version", context.Version);
    });

    public void LogError(string message, LogAspect aspect, Dictionary<string, string>? attributes = null) =>
        Sentry.SentrySdk.CaptureMessage(message, scope =>
        {
            // This callback scope applies to this message only; a null attributes map is swapped
            // for an empty one, so the loop simply adds no extras.
            scope.SetTag("aspect", aspect.ToString());
            foreach (var (key, value) in attributes ?? [])
                scope.SetExtra(key, value);
        }, Sentry.SentryLevel.Error);

    public void CaptureFeedback(Feedback feedback)
    {
        var hint = new Sentry.SentryHint();
        // Attaches the log archive only when one is present; a null LogArchive leaves the hint
        // without attachments.
        if (feedback.LogArchive is { } logs)
            hint.AddAttachment(logs.Content, logs.FileName);
        // With Title "Crash" and Content "Steps" the message is "Crash" + Str.Nl2 + "Steps"; a
        // null or empty Title sends Content alone.
        var message = string.IsNullOrEmpty(feedback.Title) ? feedback.Content : feedback.Title + Str.Nl2 + feedback.Content;
        Sentry.SentrySdk.CaptureFeedback(new Sentry.SentryFeedback(message, feedback.Email), scope =>
        {
            scope.SetTag("feedback.id", feedback.Id);
            scope.SetTag("feedback.kind", feedback.KindName);
            scope.SetTag("installation", feedback.InstallationId);
            scope.SetTag("instance", feedback.InstanceId);
            scope.SetExtra("follow-up", feedback.FollowUpRequested);
            // The ?. operators turn a null ErrorReport or SystemReport into a null extra rather
            // than an exception.
            scope.SetExtra("errors", feedback.ErrorReport?.Exceptions.Select(e => e.ToString()).ToArray());
            // Each adapter becomes its name and driver version joined by one space.
            scope.SetExtra("display adapters", feedback.SystemReport?.DisplayAdapters.Select(a => $"{a.Name} {a.DriverVersion}").ToArray());
        }, hint);
    }
}
