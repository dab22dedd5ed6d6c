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
    /// <summary>
    /// attributes is optional and may be null when there is nothing extra to attach.
    /// </summary>
    void LogError(string message, LogAspect aspect, Dictionary<string, string>? attributes = null);
    void CaptureFeedback(Feedback feedback);
}
