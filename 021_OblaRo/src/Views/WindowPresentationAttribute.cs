namespace OblaRo.Views;

/// <summary>
/// Represents a presentation attribute for a window.
/// </summary>
public class WindowPresentationAttribute : PresentationAttribute
{
    /// <summary>
    /// Gets or sets an optional window identifier.
    /// </summary>
    public string? Identifier { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the window view is a modal.
    /// </summary>
    public bool Modal { get; set; }
}
