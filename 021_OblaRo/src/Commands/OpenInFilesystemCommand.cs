/*
 * Resolves a filesystem path from the command parameter and asks the file manager to open it in
 * the system shell. CanExecuteOverride and ExecuteOverride both go through TryGetPath, so the same
 * resolution that enables the command also chooses what gets opened, and record selection changes
 * re-trigger that check. The display name follows SystemInfo.FileManagerName through its
 * PropertyChanged event.
 */
using OblaRo.IO;
using System.ComponentModel;

namespace OblaRo.Commands;

/// <summary>
/// Opens the focused record's source file in the operating system's file manager.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenInFilesystemCommand))]
public class OpenInFilesystemCommand : Command<object>, IOpenInFilesystemCommand
{
    public OpenInFilesystemCommand(
        ISystemInfo system,
        IFileManager fileManager,
        ICommandContext commandContext)
        : base(commandContext)
    {
        FileManager = fileManager;
        SystemInfo = system;
        SystemInfo.PropertyChanged += HandleSystemPropertyChanged;

        // Sets the initial name; later changes arrive through HandleSystemPropertyChanged,
        // subscribed just above.
        RefreshDisplayName();

        ExecutionRequires.ValidLicense = false;
        InvalidatesWhen.RecordSelectionChanged = true;
    }

    protected override bool CanExecuteOverride(object? param)
    {
        return TryGetPath(param, out _);
    }

    protected override Task<CommandResult> ExecuteOverride(object? param, IExecutionStatus status)
    {
        if (TryGetPath(param, out var path))
        {
            FileManager.OpenInShell(path);
        }
        
        return Task.FromResult(CommandResult.Completed);
    }

    private bool TryGetPath(object? param, out string? path)
    {
        // A string parameter is taken as the path as-is, with no existence check and no open case
        // needed.
        if (param is string s)
        {
            path = s;
            return true;
        }

        path = null;

        // Any other parameter needs an open case to be held; otherwise nothing resolves. The hold
        // is released when the method returns.
        if (!CommandContext.Case.TryHold(out var cs)) return false;
        using var caseContext = cs;

        // Unwrap a wrapper to its attachment, so the switch below sees the real item.
        if (param is IRecordWithAttachment { Attachment: not null } wrapper)
        {
            param = wrapper.Attachment;
        }

        switch (param)
        {
            case Notebook { IsNative: true } notebook:
                path = notebook.GetAbsoluteNativeFilePath();
                break;

            case Deposition deposition:
                path = deposition.Transcript.GetAbsoluteFilePath();
                break;

            case IMediaRecordWithFile record:
                path = record.GetAbsoluteFilePath();
                break;

            // A collection resolves from its first record only, through this same method; the
            // inner return value is dropped and the existence check below decides.
            case IEnumerable<IRecord> se:
                TryGetPath(se.FirstOrDefault(), out path);
                break;

            case IHasPath pathable:
                path = pathable.Path;
                break;
        }

        // If it's an existing file/folder, use it - otherwise get it's folder and use that.
        if (CommandContext.FileManager.IsFile(path) is false &&
            CommandContext.FileManager.IsFolder(path) is false)
        {
            // Falls back to the containing folder: a missing file /cases/a.pdf gives /cases, and
            // the result is true only if that folder exists.
            var pathFolder = Path.GetDirectoryName(path);
            path = pathFolder;
            return CommandContext.FileManager.IsFolder(pathFolder);
        }

        return CommandContext.FileManager.IsFile(path) || CommandContext.FileManager.IsFolder(path);
    }

    private IFileManager FileManager { get; }

    private ISystemInfo SystemInfo { get; }

    /// <summary>
    /// Sets <see cref="DisplayName"/> to the command name including the specific
    /// file manager name, e.g. "Show in File Explorer".
    /// </summary>
    private void RefreshDisplayName()
    {
        DisplayName = "Show in " + SystemInfo.FileManagerName;
    }

    private void HandleSystemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISystemInfo.FileManagerName))
        {
            RefreshDisplayName();
        }
    }
}
