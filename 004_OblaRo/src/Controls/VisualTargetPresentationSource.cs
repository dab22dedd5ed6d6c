using System.Windows;
using System.Windows.Media;

namespace OblaRo.Controls;

/// <summary>
/// Presentation source over a VisualTarget, through which a visual tree connected by a HostVisual
/// is rendered.
/// </summary>
public class VisualTargetPresentationSource : PresentationSource
{
    private VisualTarget _visualTarget;

    /// <summary>
    ///     Initializes a new instance of the VisualTargetPresentationSource class.
    /// </summary>
    /// <param name="hostVisual">
    ///     The new visual object to be hosted by this PresentationSource.
    /// </param>
    public VisualTargetPresentationSource(HostVisual hostVisual)
    {
        this._visualTarget = new VisualTarget(hostVisual);
    }

    /// <summary>
    ///     Gets the visual that is rendered on this source.
    /// </summary>
    /// <returns>
    ///     Visual you are hosting in this source. The default is null.
    /// </returns>
    public override Visual RootVisual
    {
        get => this._visualTarget.RootVisual;
        set
        {
            Visual oldRoot = this._visualTarget.RootVisual;
            this._visualTarget.RootVisual = value;
            // The base is told about the root swap so elements under the old and new roots see the
            // change of source.
            this.RootChanged(oldRoot, value);
            if (value is UIElement rootElement)
            {
                // Measure and arrange the root of our visual tree so that
                // it is visible upon first composition to screen.
                rootElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                rootElement.Arrange(new Rect(rootElement.DesiredSize));
            }
        }
    }

    /// <summary>
    ///     Returns a composition target for the visual root of this source.
    ///     The locale associated with the target is always the thread's locale at the
    ///     time of the target's creation.
    /// </summary>
    /// <returns>
    ///     Composition target for the visual root of this source.
    /// </returns>
    protected override CompositionTarget GetCompositionTargetCore()
    {
        return this._visualTarget;
    }

    /// <summary>
    ///     Tells whether this source is disposed.
    /// </summary>
    /// <returns>
    ///     Returns true if the source is disposed otherwise false.
    /// </returns>
    public override bool IsDisposed => false;
}
