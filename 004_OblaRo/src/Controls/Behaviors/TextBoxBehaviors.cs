/*
 * Keeps a bindable InsertionIndex in step with the caret of the attached TextBox, in both
 * directions. Every selection change copies CaretIndex into the property. Setting the property
 * from outside moves the caret through the change callback, so a binding can both read and restore
 * the caret position. The default of -1 stands for no position and never moves the caret.
 */
using Microsoft.Xaml.Behaviors;

using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Provides optional behaviors for text in a <see cref="TextBox"/>.
/// </summary>
public class TextBoxBehaviors : Behavior<TextBox>
{
    public static readonly DependencyProperty InsertionIndexProperty =
        DependencyProperty.Register(
            nameof(InsertionIndex),
            typeof(int),
            typeof(TextBoxBehaviors),
            new UIPropertyMetadata(-1, InsertionIndexPropertyChanged)
        );

    public int InsertionIndex
    {
        get => (int)GetValue(InsertionIndexProperty);
        set => SetValue(InsertionIndexProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.SelectionChanged -= AssociatedObject_SelectionChanged;
    }

    private void AssociatedObject_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Writing the property here also runs the changed callback, which sets CaretIndex to the
        // value it already has.
        InsertionIndex = AssociatedObject.CaretIndex;
    }

    public static int GetInsertionIndex(DependencyObject obj)
    {
        return (int)obj.GetValue(InsertionIndexProperty);
    }

    public static void SetInsertionIndex(DependencyObject obj, int value)
    {
        obj.SetValue(InsertionIndexProperty, value);
    }
    public static void InsertionIndexPropertyChanged(DependencyObject o,
        DependencyPropertyChangedEventArgs e)
    {
        // The static Get/Set helpers can set this property on any DependencyObject, but only a
        // TextBoxBehaviors with an attached box reacts to it.
        var targetObject = (o as TextBoxBehaviors)?.AssociatedObject;

        if (targetObject is null)
        {
            return;
        }

        // Negative values, including the default -1, are ignored; a value of 5 places the caret
        // before the sixth character.
        if ((e.NewValue is int index) && (index >= 0))
        {
            targetObject.CaretIndex = index;
        }
    }
}
