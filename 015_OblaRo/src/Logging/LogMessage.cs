using Humanizer;
using OblaRo.Extensions;

namespace OblaRo.Logging;

public class LogMessage {
    #region constructors

    /// <summary>
    /// Convenience overload with no details. The argument order differs from the full constructor,
    /// where level comes before feature.
    /// </summary>
    public LogMessage(string message, LogAspect feature, LogLevel level = LogLevel.Information, Exception exception = null, string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0)
        : this(message, null, level, feature, exception, memberName, sourceFilePath, sourceLineNumber) {
    }

    public LogMessage(string message, string details, LogLevel level, LogAspect feature, Exception exception = null, string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0) {
        // Shorten source paths within the details so that they start at the product folder.
        if (details != null) {
            int index;
            bool found;
            // Repeats until neither marker remains after position 0. Each pass cuts everything
            // before the last match, and the re-added prefix sits at index 0, which is excluded,
            // so the loop ends.
            do {
                found = false;
                index = details.LastIndexOf(_stripPrefix1);
                if (index > 0) {
                    found = true;
                    // "C:/x/OblaRo/a/b.cs" becomes "/OblaRo/a/b.cs".
                    details = "/OblaRo/" + details.Substring(index + _stripPrefix1.Length);
                }

                index = details.LastIndexOf(_stripPrefix2);
                if (index > 0) {
                    found = true;
                    // The replacement prefix differs from the backslash marker it strips.
                    details = "\\OblaRo\\" + details.Substring(index + _stripPrefix2.Length);
                }
            } while (found);
        }
        // Strip the path from the source.
        if (sourceFilePath != null)
            sourceFilePath = Path.GetFileName(sourceFilePath);

        // Set log message properties.
        Message = message;
        Details = details;
        // Local time, so timestamps shift with the machine's time zone and daylight saving.
        DateTime = DateTime.Now;
        Aspect = feature;
        Level = level;
        MemberName = memberName;
        SourceFilePath = sourceFilePath;
        SourceLineNumber = sourceLineNumber;
        Exception = exception;
    }

    #endregion constructors

    #region properties

    public DateTime DateTime { get; }

    public string Message { get; }

    public string Details { get; }

    public string MemberName { get; }

    public string SourceFilePath { get; }

    /// <summary>
    /// An empty string when no line number was given, which is the default of 0.
    /// </summary>
    public string Source => SourceLineNumber > 0 ? $"{MemberName} at {Path.GetFileName(SourceFilePath)}:{SourceLineNumber}" : string.Empty;

    public int SourceLineNumber { get; }

    public LogLevel Level { get; }

    public LogAspect Aspect { get; }

    public Exception Exception { get; }

    #endregion properties

    private static readonly string _stripPrefix1 = @"/OblaRo/";
    private static readonly string _stripPrefix2 = @"\OblaRo\";

    #region functions

    public override string ToString() => ToString(false, false);

    public string ToString(bool verbose, bool excludeTimestamp = false) {
        // Always four leading columns, with empty strings kept so tab columns stay aligned. An
        // excluded timestamp still leaves an empty first column.
        List<string> pieces = [excludeTimestamp ? string.Empty : DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), Level.ToString(), Aspect.Humanize(), string.IsNullOrWhiteSpace(Message) ? string.Empty : Message];
        if (verbose) {
            pieces.Add(string.IsNullOrWhiteSpace(Details) ? string.Empty : Details);
            pieces.Add(string.IsNullOrWhiteSpace(MemberName) ? string.Empty : MemberName);
            pieces.Add(string.IsNullOrWhiteSpace(SourceFilePath) ? string.Empty : SourceFilePath);
            // Verbose output adds four more columns, giving eight tab-separated fields.
            pieces.Add(SourceLineNumber <= 0 ? string.Empty : SourceLineNumber.ToString());
        }

        return string.Join("\t", pieces);
    }

    #endregion functions
}
