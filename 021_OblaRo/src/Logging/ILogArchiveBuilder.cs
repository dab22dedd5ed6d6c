namespace OblaRo.Logging;

/// <summary>
///     Represents a service implementation that provides
///     the analyst unfrettered access to the log files.
/// </summary>
public interface ILogArchiveBuilder
{
    /// <summary>
    ///     Collects log archives into a compressed stream. The stream
    ///     is parented by the <see cref="LogArchive"/> object.
    /// </summary>
    /// <param name="feedbackId">The unique identifier for connecting feedback to the logs.</param>
    /// <returns>Returns log archive when successful; otherwise, <c>null</c>.</returns>
    LogArchive TryCreate(string feedbackId);
}
