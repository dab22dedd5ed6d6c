namespace OblaRo.Logging;

/// <summary>
/// The application details attached to diagnostics and feedback.
/// </summary>
/// <param name="AppName">The application's name.</param>
/// <param name="Version">The application's version.</param>
public sealed record AppDiagnosticsContext(string AppName, string Version)
{
    /// <summary>
    /// Creates the context of the running application.
    /// </summary>
    public static AppDiagnosticsContext Create() =>
        new(Globals.AppName, Globals.Version?.ToString() ?? string.Empty);
}
