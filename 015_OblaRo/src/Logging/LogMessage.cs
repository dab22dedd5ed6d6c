/*
 * Builds an immutable log record and renders it as one tab-separated line. The constructors stamp
 * the local time of creation, cut the source file path down to a bare file name, and shorten paths
 * inside the details so each starts at its "/OblaRo/" or "\OblaRo\" marker. The shorter
 * constructor passes null details, which skips that shortening. ToString lays out fixed columns
 * and adds details and source location only when verbose.
 */
using Humanizer;
using OblaRo.Extensions;

namespace OblaRo.Logging;

public class LogMessage {
    #region constructors

    public LogMessage(string message, LogAspect feature, LogLevel level = LogLevel.Information, Exception exception = null, string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0)
        : this(message, null, level, feature, exception, memberName, sourceFilePath, sourceLineNumber) {
    }

    public LogMessage(string message, string details, LogLevel level, LogAspect feature, Exception exception = null, string memberName = null, string sourceFilePath = null, int sourceLineNumber = 0) {
        // Shorten source paths within the details so that they start at the product folder.
        if (details != null) {
            int index;
            bool found;
            // Repeats until a pass changes nothing. Each pass cuts the part of every path before
            // its marker and keeps the surrounding text, so a later pass finds nothing to cut.
            do {
                found = false;
                index = details.LastIndexOf(_stripPrefix1);
                // LastIndexOf gives -1 when the marker is absent and 0 when it starts the text,
                // where nothing precedes it to cut, so only a positive index calls
                // StripPathPrefixes.
                if (index > 0) {
                    // "C:/x/OblaRo/a/b.cs" becomes "/OblaRo/a/b.cs".
                    string stripped = StripPathPrefixes(details, _stripPrefix1);
                    found = stripped != details;
                    details = stripped;
                }

                index = details.LastIndexOf(_stripPrefix2);
                if (index > 0) {
                    // The same for paths with backslashes.
                    string stripped = StripPathPrefixes(details, _stripPrefix2);
                    found = found || stripped != details;
                    details = stripped;
                }
            } while (found);
        }
        // Strip the path from the source.
        if (sourceFilePath != null)
            sourceFilePath = Path.GetFileName(sourceFilePath);

        // Set log message properties.
        Message = message;
        Details = details;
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

    public string Source => SourceLineNumber > 0 ? $"{MemberName} at {Path.GetFileName(SourceFilePath)}:{SourceLineNumber}" : string.Empty;

    public int SourceLineNumber { get; }

    public LogLevel Level { get; }

    public LogAspect Aspect { get; }

    public Exception Exception { get; }

    #endregion properties

    private static readonly string _stripPrefix1 = @"/OblaRo/";
    private static readonly string _stripPrefix2 = @"\OblaRo\";

    /// <summary>
    /// Works from the last marker back toward the start, so each removal leaves unchanged the text
    /// before it, where the next search happens. For each marker it removes everything from the
    /// start of the word holding it up to the marker.
    /// </summary>
    private static string StripPathPrefixes(string details, string marker) {
        int index = details.LastIndexOf(marker);
        while (index >= 0) {
            // Adding one turns the not-found result -1 into 0, so a path at the very start of the
            // text is cut from position 0. In "at C:\x\OblaRo\a.cs" start is 3 and "C:\x" is
            // removed.
            int start = details.LastIndexOfAny(new[] { ' ', '\t', '\r', '\n' }, index) + 1;
            if (start < index)
                details = details.Remove(start, index - start);
            // Searching only before start skips the word just handled; a start of 0 leaves no text
            // before it.
            index = start > 0 ? details.LastIndexOf(marker, start - 1) : -1;
        }
        return details;
    }

    #region functions

    public override string ToString() => ToString(false, false);

    public string ToString(bool verbose, bool excludeTimestamp = false) {
        // Empty strings fill a skipped timestamp or blank message, so the remaining columns keep
        // their positions once joined with tabs.
        List<string> pieces = [excludeTimestamp ? string.Empty : DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), Level.ToString(), Aspect.Humanize(), string.IsNullOrWhiteSpace(Message) ? string.Empty : Message];
        if (verbose) {
            pieces.Add(string.IsNullOrWhiteSpace(Details) ? string.Empty : Details);
            pieces.Add(string.IsNullOrWhiteSpace(MemberName) ? string.Empty : MemberName);
            pieces.Add(string.IsNullOrWhiteSpace(SourceFilePath) ? string.Empty : SourceFilePath);
            pieces.Add(SourceLineNumber <= 0 ? string.Empty : SourceLineNumber.ToString());
        }

        return string.Join("\t", pieces);
    }

    #endregion functions
}
