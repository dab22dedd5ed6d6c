namespace OblaRo.Drawing;

/// <summary>
/// The group an editable property is shown under.
/// </summary>
public enum DataEditCategoryID
{
    General,
    Size,
}
