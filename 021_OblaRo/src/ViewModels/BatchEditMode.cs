namespace OblaRo.ViewModels;

/// <summary>
/// Specifies the kind of edit applied by the batch edit dialog.
/// </summary>
public enum BatchEditMode
{
    /// <summary>
    /// Adds text to the field.
    /// </summary>
    AddText = 0,

    /// <summary>
    /// Replaces text in the field.
    /// </summary>
    ReplaceText = 1,

    /// <summary>
    /// Formats the field.
    /// </summary>
    Format = 2,

    /// <summary>
    /// Clears the field.
    /// </summary>
    ClearAll = 3,
} // enum BatchEditMode
