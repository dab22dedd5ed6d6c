/*
 * Limits the direction in which a Window can be resized by pinning the min and max of one
 * dimension to the window's current actual size. It restores the window's own limits when the
 * constraint is None. Nothing is applied until the content has rendered, so that ActualWidth and
 * ActualHeight hold the rendered size. At that point the original limits are captured once and
 * reused for every later change, and changes to ResizeConstraint made after rendering are
 * re-applied at once through the property callback.
 */
using Microsoft.Xaml.Behaviors;

using System;
using System.Windows;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Provides optional behaviors for a <see cref="Window"/>.
/// </summary>
public class WindowBehaviors : Behavior<System.Windows.Window>
{
    public static readonly DependencyProperty ResizeConstraintProperty =
        DependencyProperty.Register(
            nameof(ResizeConstraint),
            typeof(WindowResizeConstraint),
            typeof(WindowBehaviors),
            new PropertyMetadata(
                WindowResizeConstraint.None,
                new PropertyChangedCallback(HandleResizeConstraintChanged)
            )
        );

    /// <summary>
    /// Once the original limits are captured this is set, so a later re-application never
    /// overwrites them with pinned values.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set only by the ContentRendered handler, and gates all work in ApplyResizeConstraints.
    /// </summary>
    private bool _isRendered;
    /// <summary>
    /// These stay NaN until the first application after rendering captures the real limits.
    /// </summary>
    private double _originalMinWidth = double.NaN;
    private double _originalMinHeight = double.NaN;
    private double _originalMaxWidth = double.NaN;
    private double _originalMaxHeight = double.NaN;

    public WindowResizeConstraint ResizeConstraint
    {
        get => (WindowResizeConstraint)GetValue(ResizeConstraintProperty);
        set => SetValue(ResizeConstraintProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        this.AssociatedObject.ContentRendered += this.AssociatedObject_ContentRendered;
        // This returns at once when attached before rendering; the ContentRendered handler then
        // applies the constraint.
        this.ApplyResizeConstraints();
    }

    private void AssociatedObject_ContentRendered(object sender, EventArgs e)
    {
        _isRendered = true;
        this.ApplyResizeConstraints();
    }

    private void ApplyResizeConstraints()
    {
        if (!_isRendered)
        {
            return;
        }
        // Capturing again after a VerticalOnly pass would record the pinned width as the original,
        // and None could then no longer restore free width.
        if (!_isInitialized)
        {
            _originalMinWidth = this.AssociatedObject.MinWidth;
            _originalMaxWidth = this.AssociatedObject.MaxWidth;
            _originalMinHeight = this.AssociatedObject.MinHeight;
            _originalMaxHeight = this.AssociatedObject.MaxHeight;
            _isInitialized = true;
        }

        switch (this.ResizeConstraint)
        {
            case WindowResizeConstraint.None:

                this.AssociatedObject.MinWidth = _originalMinWidth;
                this.AssociatedObject.MaxWidth = _originalMaxWidth;
                this.AssociatedObject.MinHeight = _originalMinHeight;
                this.AssociatedObject.MaxHeight = _originalMaxHeight;
                break;

            case WindowResizeConstraint.VerticalOnly:

                // Min and max both take the current width, so an 800-wide window stays 800 wide
                // while its height keeps the original limits.
                this.AssociatedObject.MinWidth = this.AssociatedObject.ActualWidth;
                this.AssociatedObject.MaxWidth = this.AssociatedObject.ActualWidth;
                this.AssociatedObject.MinHeight = _originalMinHeight;
                this.AssociatedObject.MaxHeight = _originalMaxHeight;
                break;

            case WindowResizeConstraint.HorizontalOnly:

                this.AssociatedObject.MinWidth = _originalMinWidth;
                this.AssociatedObject.MaxWidth = _originalMaxWidth;
                this.AssociatedObject.MinHeight = this.AssociatedObject.ActualHeight;
                this.AssociatedObject.MaxHeight = this.AssociatedObject.ActualHeight;
                break;

            default:
                // Reached for any enum value not handled by the cases above.
                throw new ArgumentOutOfRangeException();
        }
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        this.AssociatedObject.ContentRendered -= this.AssociatedObject_ContentRendered;
    }

    /// <summary>
    /// This also fires before rendering; ApplyResizeConstraints does nothing then, and the value is
    /// picked up on ContentRendered.
    /// </summary>
    private static void HandleResizeConstraintChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        ((WindowBehaviors)d).ApplyResizeConstraints();
    }
}
