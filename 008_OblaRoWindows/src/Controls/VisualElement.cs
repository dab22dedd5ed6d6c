/*
 * Hosts one arbitrary Visual inside the layout tree. Setting Child detaches the previous visual
 * and attaches the new one, and the visual-children overrides report zero or one child to match.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace OblaRo.Controls;

[ContentProperty(nameof(Child))]
public class VisualElement : FrameworkElement
{
    private Visual _child;

    public Visual Child
    {
        get => this._child;
        set
        {
            if (this._child is not null)
                this.RemoveVisualChild(this._child);

            this._child = value;

            if (this._child is not null)
                this.AddVisualChild(this._child);
        }
    }

    protected override Visual GetVisualChild(int index)
    {
        // Index 0 is valid only while a child is set; any other call throws.
        if (this._child is not null && index is 0)
            return this._child;

        throw new ArgumentOutOfRangeException(nameof(index));
    }

    protected override int VisualChildrenCount => this._child is null ? 0 : 1;
}
