/*
 * Appends each message to the text file at the given path as one line, prefixed with the local
 * time to the millisecond.
 */
namespace OblaRo.Logging;

public class SimpleFileLogger : ILineSink, IHasPath {
    #region constructors

    public SimpleFileLogger(string path) {
        Path = path;
    }

    #endregion constructors

    #region functions

    public void AppendLine(string message) {
        // Standard datetime format when logging.
        var dt = DateTime.Now.ToString("HH:mm:ss.fff");

        message = $"[{dt}] {message}{Str.Nl}";
        // Serializes appends made through this instance so concurrent calls don't interleave.
        lock (this)
            File.AppendAllText(Path, message);
    }

    #endregion functions

    #region properties

    public string Path { get; }

    #endregion properties
}
