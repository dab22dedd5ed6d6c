using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents the details of a loggable activity.
/// </summary>
/// <typeparam name="TSelf">The type of activity details.</typeparam>
public abstract class ActivityDetails<TSelf> : SerializableObject<TSelf>, IActivityDetails 
    where TSelf : ActivityDetails<TSelf>, new()
{
    /// <inheritdoc />
    protected ActivityDetails() : base(DataObjectType.Reference)
    {
    }

    /// <inheritdoc />
    public abstract OblaRo.Models.CaseActivityType GetActivityCode();

    /// <inheritdoc />
    public abstract string GetSummary();
}
