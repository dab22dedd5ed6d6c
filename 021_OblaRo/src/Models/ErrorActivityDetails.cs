using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents the details of an activity that represents an unspecified error.
/// </summary>
public class ErrorActivityDetails : ActivityDetails<ErrorActivityDetails>
{
    /// <inheritdoc />
    public override string GetSummary()
    {
        // The null check keeps the summary non-null even if a setter assigns null despite the
        // non-nullable type; Details is never part of the summary.
        return Message ?? string.Empty;
    }

    /// <inheritdoc />
    public override CaseActivityType GetActivityCode()
    {
        return CaseActivityType.Error;
    }

    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<ErrorActivityDetails>()
            .Add(nameof(ErrorActivityDetails.Message),
                r => r.Message,
                (r, v) => r.Message = v
            ).Add(nameof(ErrorActivityDetails.Details),
                r => r.Details,
                (r, v) => r.Details = v
            );
    }

    #region Properties
    
    /// <summary>
    /// Gets or sets the message, if known.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the details, if known.
    /// </summary>
    public string? Details { get; set; }

    #endregion
    
    /// <inheritdoc />
    public ErrorActivityDetails()
    {
    }
}
