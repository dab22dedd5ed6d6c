using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents the details of an activity that represents activity in a record source.
/// </summary>
public class RecordActivityDetails : ActivityDetails<RecordActivityDetails>
{
    /// <inheritdoc />
    public override string GetSummary()
    {
        // "Customer" and "Renamed" give "Customer: Renamed"; with both empty the result is ": ".
        return $"{Type}: {Description}";
    }
    
    /// <inheritdoc />
    public override OblaRo.Models.CaseActivityType GetActivityCode()
    {
        // Only Insert, Update and Delete have activity codes; any other operation, including
        // undeclared numeric values, maps to Unspecified. A new operation needs its own case here.
        return Operation switch
        {
            RecordSourceOperation.Insert => OblaRo.Models.CaseActivityType.RecordCreated,
            RecordSourceOperation.Update => OblaRo.Models.CaseActivityType.RecordUpdated,
            RecordSourceOperation.Delete => OblaRo.Models.CaseActivityType.RecordDeleted,
            _ => OblaRo.Models.CaseActivityType.Unspecified
        };
    }

    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        
        // Operation is stored as the enum value, and Type and Description as plain strings.
        fields.ForType<RecordActivityDetails>()
            .Add(nameof(RecordActivityDetails.Operation),
                r => r.Operation,
                (r, v) => r.Operation = v
            ).Add(nameof(RecordActivityDetails.Type),
                r => r.Type,
                (r, v) => r.Type = v
            ).Add(nameof(RecordActivityDetails.Description),
                r => r.Description,
                (r, v) => r.Description = v
            );
    }
    
    #region Properties

    /// <summary>
    /// Gets or sets the record operation performed.
    /// </summary>
    public RecordSourceOperation Operation { get; set; }
    
    /// <summary>
    /// Gets or sets the type of record.
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    #endregion

    /// <inheritdoc />
    public RecordActivityDetails()
    {
    }
}
