namespace OblaRo.Views;

/// <summary>
/// Represents a presentation attribute that represents content that can be placed in an <see cref="IContentViewModelHost"/>, whether directly or indirectly as located by an <see cref="IContentHostResolver"/>.
/// </summary>
public class ContentPresentationAttribute : PresentationAttribute
{
    /// <summary>
    /// Gets or sets a value indicating whether the view should replace any current view in the content host control or should maintain a view history. The default value is <see langword="true"/>.
    /// </summary>
    public bool StackNavigation { get; set; } = true;

    /// <summary>
    /// Gets or sets an optional window identifier.
    /// </summary>
    public string? WindowIdentifier { get; set; }
}
