using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Attached property that turns an assigned FrameworkElement into the cursor of the element it is
/// set on.
/// </summary>
public class FrameworkElementCursorBehavior
{
    /// <summary>
    /// The cursor to change to when the drag operation is in effect. Usually a transparent version
    /// of the FrameworkElement that was the source of the drag.
    /// </summary>
    public static readonly DependencyProperty FrameworkElementCursorProperty =
            DependencyProperty.RegisterAttached ("FrameworkElementCursor",
                                                 typeof (FrameworkElement),
                                                 typeof (FrameworkElementCursorBehavior),
                                                 new UIPropertyMetadata (null,
                                                                         VisualCursorChanged));

    public static object? GetFrameworkElementCursor (DependencyObject obj)
    {
        return (FrameworkElement?) obj.GetValue (FrameworkElementCursorProperty);
    }

    public static void SetFrameworkElementCursor (DependencyObject obj, object? value)
    {
        obj.SetValue (FrameworkElementCursorProperty, value);
    }

    /// <summary>
    /// Changes the element's Cursor to the value assigned to the
    /// <see cref = "FrameworkElementCursorProperty" />.
    /// </summary>
    /// <param name = "o"></param>
    /// <param name = "e"></param>
    public static void VisualCursorChanged (DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not FrameworkElement element)
        {
            return;
        }

        var cursor = System.Windows.Input.Cursors.Arrow;

        try
        {
            // A null or cleared value leaves the arrow cursor.
            var value = e.NewValue as FrameworkElement;

            if (value is not null)
            {
                cursor = value.ToCursor (element);
            }

            // Falls back to the arrow if the conversion yields no cursor.
            cursor ??= System.Windows.Input.Cursors.Arrow;

            element.Cursor = cursor;
            // Forced only for a custom cursor, so the plain arrow does not override cursors set by
            // child elements.
            element.ForceCursor = cursor != System.Windows.Input.Cursors.Arrow;
        }
        catch (Exception ex)
        {
            // On any failure the element is left with an unforced arrow.
            Log.Warning ("Failed to set presentation cursor. Using arrow.", LogAspect.Presentation, ex.ToString());

            element.Cursor = System.Windows.Input.Cursors.Arrow;
            element.ForceCursor = false;
        }
    }
}
