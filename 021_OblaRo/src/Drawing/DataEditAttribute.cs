namespace OblaRo.Drawing;

/// <summary>
/// Marks a property that a user can edit, and the group it is shown under.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DataEditAttribute(DataEditCategoryID category) : Attribute
{
    public DataEditCategoryID Category { get; } = category;
}
