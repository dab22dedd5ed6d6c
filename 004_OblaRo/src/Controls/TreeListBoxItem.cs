using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Controls;

/// <summary>
///     Template part for the header toggle button.
/// </summary>
[TemplatePart(Name = "PART_Header", Type = typeof(ToggleButton))]
public class TreeListBoxItem : ListViewItem, INotifyPropertyChanged, IHasDispatcher
{
    /// <summary>
    ///     Backing for the <see cref="IsEditing" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsEditingProperty;

    /// <summary>
    ///     Potential value to <see cref="IndentMargin" />.
    /// </summary>
    private const double DefaultIndentSize = 19;

    /// <summary>
    ///     Backing of the <see cref="TreeNode" /> property.
    /// </summary>
    private ITreeNode _treeNode;

    /// <summary>
    ///     Backing of the <see cref="IndentMargin" /> property.
    /// </summary>
    private Thickness _indentMargin;

    /// <summary>
    ///     Initializes all the static resources for this type.
    /// </summary>
    static TreeListBoxItem()
    {
        // One cached instance is reused for every TreeNode change notification.
        TreeNodePropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(TreeNode));

        IsEditingProperty = DependencyProperty.Register(nameof(IsEditing),
            typeof(bool),
            typeof(TreeListBoxItem),
            new UIPropertyMetadata(false));

        // Makes style lookup use this type, so a template defined for TreeListBoxItem applies
        // instead of the ListViewItem one.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListBoxItem), new FrameworkPropertyMetadata(typeof(TreeListBoxItem)));
    }

    public TreeListBoxItem()
    {
        this.DispatcherProxy = new DispatcherProxy(this.Dispatcher);
    }

    /// <summary>
    ///     Gets the property changed event arguments for the <see cref="TreeNode" /> property.
    /// </summary>
    private static PropertyChangedEventArgs TreeNodePropertyChangedEventArgs { get; }

    /// <summary>
    ///     Invoked when this object is bound to a tree node.
    /// </summary>
    /// <param name="node">The tree node.</param>
    private void BindTreeNode(ITreeNode node)
    {
        if (node is null)
            return;

        // Left indent is Level × 19, so Level 2 gives 38. A null node leaves the previous margin
        // in place.
        this.IndentMargin = new Thickness(node.Level * DefaultIndentSize, 0, 0, 0);
    }

    private void UnbindTreeNode(ITreeNode node)
    {
    }

    protected IDispatcher DispatcherProxy { get; }

    IDispatcher IHasDispatcher.Dispatcher => this.DispatcherProxy;

    /// <summary>
    ///     Gets the left indent value (corresponding to the indent level) of this element.
    /// </summary>
    public Thickness IndentMargin
    {
        get => this._indentMargin;
        set
        {
            // Notifies only when the value actually differs.
            if (value == this._indentMargin)
                return;

            this._indentMargin = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IndentMargin)));
        }
    }

    public ITreeNode TreeNode
    {
        get => this._treeNode;
        set
        {
            // Comparison is by reference, so setting the same node again neither rebinds nor
            // notifies. The old node is unbound before the new one is bound, and null only
            // unbinds.
            if (ReferenceEquals(value, this._treeNode))
                return;

            if (this._treeNode is not null)
                this.UnbindTreeNode(this._treeNode);

            this._treeNode = value;

            if (value is not null)
                this.BindTreeNode(value);

            this.PropertyChanged?.Invoke(this, TreeNodePropertyChangedEventArgs);
        }
    }

    /// <summary>
    ///     Gets or sets whether the user has initiated editing in this list item.
    /// </summary>
    public bool IsEditing
    {
        get => (bool)this.GetValue(IsEditingProperty);
        set => this.SetValue(IsEditingProperty, value);
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler PropertyChanged;
}
