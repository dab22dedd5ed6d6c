namespace OblaRo.Views;

/// <summary>
/// The base class for presentation attributes representing the visual presentation of content.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public abstract class PresentationAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PresentationAttribute"/> class.
    /// </summary>
    protected PresentationAttribute()
    {

    }

    /// <summary>
    /// Gets or sets the type of the view model typically used for presenting the <see cref="ViewType"/>, if relevant.
    /// </summary>
    public Type? ViewModelType { get; set; }

    /// <summary>
    /// Gets or sets the type of the view to be presented.
    /// </summary>
    public Type? ViewType { get; set; }
}
