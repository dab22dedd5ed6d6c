/*
 * Keeps messages in two places under separate locks: an in-memory list with warning and error
 * tallies, guarded by _messages, and the log file, guarded by _file. Message adds to the list and
 * raises MessageCountChanged, appends to the file and rolls it on a pool thread, and only then
 * shows an error dialog.
 */
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Logging;

/// <summary>
/// The app's log: keeps this run's messages for the log view and appends each to the log file, which rolls over at
/// the size the diagnostics settings give, keeping their count of files. Errors are shown to the user unless the
/// caller suppresses the dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ILogger))]
public class Logger(IPaths paths, Lazy<IAppSettings> appSettings, Lazy<INavigationService> navigationService) : ILogger
{
    private readonly List<LogMessage> _messages = [];
    private readonly SimpleFileLogger _file = new(paths.Log);
    private int _warningCount, _errorCount;

    public event EventHandler MessageCountChanged;

    private DiagnosticSettings Settings => appSettings.Value.Diagnostics;

    public void RollLogFiles()
    {
        lock (_file)
        {
            // A setting of zero or less still keeps one file; with a count of 3, a roll deletes
            // .2, moves .1 to .2, then moves the live file to .1.
            var count = Math.Max(Settings.LogFileMaxCount, 1);
            var info = new FileInfo(_file.Path);
            // Rolled files are numbered from 1 (newest); the one past the kept count is deleted.
            if (info.Exists && info.Length >= Settings.LogFileMaxSizeEach.Bytes)
            {
                File.Delete(RolledPath(count - 1));
                for (var i = count - 2; i >= 1; i--)
                    if (File.Exists(RolledPath(i)))
                        File.Move(RolledPath(i), RolledPath(i + 1));
                if (count > 1)
                    File.Move(_file.Path, RolledPath(1));
                else
                    File.Delete(_file.Path);
            }
            // Deletes leftovers numbered from count upward, as after the kept count is lowered; it
            // stops at the first missing number.
            for (var i = count; File.Exists(RolledPath(i)); i++)
                File.Delete(RolledPath(i));
        }
    }

    /// <summary>
    /// Puts the index before the extension, so "app.log" becomes "app.1.log".
    /// </summary>
    private string RolledPath(int index) => Path.ChangeExtension(_file.Path, $".{index}{Path.GetExtension(_file.Path)}");

    public void Clear()
    {
        lock (_messages)
        {
            _messages.Clear();
            _warningCount = _errorCount = 0;
        }
        MessageCountChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null level is judged as Debug; a None setting turns every level off.
    /// </summary>
    public bool IsEnabled(LogLevel? level, LogAspect? feature = default)
        => Settings.LogLevel != LogLevel.None && (level ?? LogLevel.Debug) >= Settings.LogLevel;

    public async Task Message(LogMessage message, bool suppressDialog = false)
    {
        lock (_messages)
        {
            _messages.Add(message);
            if (message.Level == LogLevel.Warning) _warningCount++;
            // Error and every higher level count as errors, while only Warning itself counts as a
            // warning.
            if (message.Level >= LogLevel.Error) _errorCount++;
        }
        MessageCountChanged?.Invoke(this, EventArgs.Empty);

        await Task.Run(() =>
        {
            lock (_file)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file.Path)!);
                _file.AppendLine(message.ToString());
            }
            // Called outside the file lock because RollLogFiles takes that lock itself.
            RollLogFiles();
        });

        if (message.Level >= LogLevel.Error && !suppressDialog)
            await navigationService.Value.ShowErrorDialog(message.Exception, message.Message);
    }

    public IReadOnlyList<LogMessage> GetMessages()
    {
        // Returns a copy, so callers can enumerate it while new messages arrive.
        lock (_messages)
            return _messages.ToArray();
    }

    public int MessageCount { get { lock (_messages) return _messages.Count; } }

    public int WarningCount => _warningCount;

    public int ErrorCount => _errorCount;

    public bool HasErrors => _errorCount > 0;

    public bool HasWarnings => _warningCount > 0;
}
