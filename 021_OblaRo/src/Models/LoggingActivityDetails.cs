using Humanizer;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Models;

/// <summary>
/// Represents the details of an activity that represents the use of the logging core.
/// </summary>
public class LoggingActivityDetails : ActivityDetails<LoggingActivityDetails>
{
    /// <inheritdoc />
    public override string GetSummary()
    {
        // The brackets are always present, so no requested aspects gives "[]". One requested
        // aspect with a second one added gives "[first] ( +second)", keeping the leading space
        // from the tail.
        string summary = $"[{LogAspectsToString(Activities, true)}]";
        string tail = string.Empty;

        if (Added.Length > 0)
        {
            tail += $" +{LogAspectsToString(Added, true)}";
        }
        
        if (Removed.Length > 0)
        {
            tail += $" -{LogAspectsToString(Removed, true)}";
        }

        // The tail is empty only when Added and Removed are both empty, in which case no
        // parentheses are appended.
        if (!string.IsNullOrWhiteSpace(tail))
        {
            summary += $" ({tail})";
        }
        
        return summary;
    }
    
    /// <inheritdoc />
    public override CaseActivityType GetActivityCode()
    {
        return CaseActivityType.Logging;
    }

    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        
        // Stored as raw enum names without humanizing, because StringToLogAspects has to parse
        // them back; humanized text would not parse.
        fields.ForType<LoggingActivityDetails>()
            .Add(nameof(LoggingActivityDetails.Activities),
                r => LogAspectsToString(r.Activities),
                (r, v) => r.Activities = StringToLogAspects(v)
            ).Add(nameof(LoggingActivityDetails.Added),
                r => LogAspectsToString(r.Added),
                (r, v) => r.Added = StringToLogAspects(v)
            ).Add(nameof(LoggingActivityDetails.Removed),
                r => LogAspectsToString(r.Removed),
                (r, v) => r.Removed = StringToLogAspects(v)
            );
    }

    private static string LogAspectsToString(LogAspect[] values, bool friendly = false)
    {
        // Joined with a comma and no space; friendly output goes through Humanizer and is meant
        // only for display.
        return values.SelectToArray(v => friendly ? v.Humanize() : v.ToString()).Join(",");
    }

    private static LogAspect[] StringToLogAspects(string value)
    {
        // An empty string splits into one empty element that fails to parse, giving an empty
        // array.
        string[] values = value.Split(',');
        List<LogAspect> result = [];
        
        foreach (string v in values)
        {
            // Names that do not parse are skipped silently, and duplicates are kept in their
            // original order.
            if (Enum.TryParse(v, out LogAspect parsed))
            {
                result.Add(parsed);
            }
        }
        
        return result.ToArray();
    }

    #region Properties
    
    /// <summary>
    /// Gets or sets the log aspects that were requested to be enabled.
    /// </summary>
    public LogAspect[] Activities { get; set; } = [];

    /// <summary>
    /// Gets or sets the log aspects that were added.
    /// </summary>
    public LogAspect[] Added { get; set; } = [];

    /// <summary>
    /// Gets or sets the log aspects that were removed.
    /// </summary>
    public LogAspect[] Removed { get; set; } = [];
    
    #endregion

    /// <inheritdoc />
    public LoggingActivityDetails()
    {
    }
}
