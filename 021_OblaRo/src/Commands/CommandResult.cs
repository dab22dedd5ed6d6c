/*
 * Outcome types for commands: CommandResult pairs a status with an exception handled during
 * execution, and the two option classes hold flags for invalidation and for execution
 * requirements.
 */
namespace OblaRo.Commands;

public readonly struct CommandResult
{
    public static CommandResult Completed { get; } = new(CommandResultStatus.Completed, null);

    public static CommandResult Cancelled { get; } = new(CommandResultStatus.Cancelled, null);

    private CommandResult(CommandResultStatus status, Exception? exception)
    {
        Status = status;
        HandledException = exception;
    }

    /// <summary>
    /// This is the only way to build an Error result. Completed and Cancelled carry no exception,
    /// so HasException is true only for results made here.
    /// </summary>
    public static CommandResult FromHandledException(Exception ex)
    {
        return new(CommandResultStatus.Error, ex);
    }

    public Exception? HandledException { get; }

    public CommandResultStatus Status { get; }

    public bool HasException => HandledException is not null;

    public bool IsCancelled => Status == CommandResultStatus.Cancelled;

    public bool IsCompleted => Status == CommandResultStatus.Completed;
}

public class CommandInvalidationOptions
{
    public bool CaseChanged { get; set; }

    public bool PlaybackStateChanged { get; set; }

    public bool RecordSelectionChanged { get; set; }

    public bool ActiveMediaChanged { get; set; }

    public bool PresentationModeChanged { get; set; }
}
public class CommandExecutionRequirements
{
    public bool ValidLicense { get; set; }
    public TimeSpan ElapsedSinceLastExecution { get; set; }
}
