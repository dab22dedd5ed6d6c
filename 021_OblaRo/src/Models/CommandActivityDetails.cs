using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents the details of an activity that represents execution of a command.
/// </summary>
public class CommandActivityDetails : ActivityDetails<CommandActivityDetails>
{
    /// <inheritdoc />
    public override string GetSummary()
    {
        // A null Hotkey interpolates as empty, so "Save" with no hotkey gives "Save ()"; with
        // "Ctrl+S" it gives "Save (Ctrl+S)".
        return $"{this.Command} ({Hotkey})";
    }
    
    /// <inheritdoc />
    public override CaseActivityType GetActivityCode()
    {
        return CaseActivityType.CommandExecution;
    }
    
    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        
        fields.ForType<CommandActivityDetails>()
            .Add(nameof(CommandActivityDetails.Command),
                r => r.Command,
                (r, v) => r.Command = v
            ).Add(nameof(CommandActivityDetails.Hotkey),
                r => r.Hotkey,
                (r, v) => r.Hotkey = v
            ).Add(nameof(CommandActivityDetails.ExecutionDurationSeconds),
                r => r.ExecutionDurationSeconds,
                (r, v) => r.ExecutionDurationSeconds = v
            );
    }

    #region Properties
    
    /// <summary>
    /// Gets or sets the command being executed.
    /// </summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the hotkey, if any.
    /// </summary>
    public string? Hotkey { get; set; }

    /// <summary>
    /// Duration in seconds as a float, e.g. 1.5 for one and a half seconds; it is stored but not
    /// part of the summary.
    /// </summary>
    public float ExecutionDurationSeconds { get; set; }
    
    #endregion

    /// <inheritdoc />
    public CommandActivityDetails()
    {
    }
}
