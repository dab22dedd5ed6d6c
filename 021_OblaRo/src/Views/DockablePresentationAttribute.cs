namespace OblaRo.Views;

/// <summary>
/// Represents a presentation attribute for a dockable presentation.
/// </summary>
public class DockablePresentationAttribute : PresentationAttribute
{
    /// <summary>
    /// Gets or sets the desired height of the pane in the editor layout. If no value is set to this optional property (it's not <see cref="float.NaN"/>), the pane will occupy the size defined by its alignment in the application layout.
    /// </summary>
    public float DesiredPaneHeight { get; set; } = float.NaN;

    /// <summary>
    /// Gets or sets the desired width of the pane in the editor layout. If no value is set to this optional property (it's not <see cref="float.NaN"/>), the pane will occupy the size defined by its alignment in the application layout.
    /// </summary>
    public float DesiredPaneWidth { get; set; } = float.NaN;

    /// <summary>
    /// Gets or sets a value indicating whether the dock child layout view will be added at the beginning of the child list, the END if <see langword="false"/>.
    /// </summary>
    public bool InsertAtBeginning { get; set; }

    /// <summary>
    /// Gets or sets the minimum height of the page in the editor layout. The value of this property is only applicable (and hence always non-<see cref="float.NaN"/>) with <see cref="Position"/> of <see cref="DockPosition.Left"/>, <see cref="DockPosition.Right"/>, or <see cref="DockPosition.Center"/>. The default value is 60.
    /// </summary>
    public float MinPaneHeight { get; set; } = 60;

    /// <summary>
    /// Gets or sets the minimum width of the page in the editor layout. The value of this property is only applicable (and hence always non-<see cref="float.NaN"/>) with <see cref="Position"/> of <see cref="DockPosition.Top"/>, <see cref="DockPosition.Bottom"/>, or <see cref="DockPosition.Center"/>. The default value is 180.
    /// </summary>
    public float MinPaneWidth { get; set; } = 180;

    /// <summary>
    /// Gets or sets the specified dock alignment for the page. The default value is <see cref="DockPosition.Bottom"/>.
    /// </summary>
    public DockPosition Position { get; set; } = DockPosition.Bottom;
}
