using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Controls.Drawing;

public class ItemViewControl<TItem, TOwner> : ItemViewControl<TItem>, IHasOwner<TOwner>
    where TItem : class
    where TOwner : class, IItemVisual<TItem>
{
    /// <summary>
    /// The item and context are taken from the owner, so the control and its owner always show the
    /// same item.
    /// </summary>
    protected ItemViewControl(TOwner owner) : base(owner.Item, owner.CanvasContext)
    {
        Guard.IsNotNull(owner);
        Owner = owner;
    }
    public override string ToString() => this.ToDiagnostic(Item, Owner);

    public TOwner Owner { get; }
    object IHasOwner.Owner => Owner;
}

public class ItemViewControl<TItem> : ItemViewControl, IItemVisual<TItem>
    where TItem : class
{
    public ItemViewControl(TItem item, ICanvasContext canvasContext) : base(item, canvasContext)
    {
    }

    // Note that we have to override this property to "narrow" the return type
    public new TItem Item => (TItem)base.Item;
    /// <summary>
    /// Routes the interface member to the public CanvasContext.
    /// </summary>
    ICanvasContext IItemVisual<TItem>.CanvasContext => CanvasContext;
}

public class ItemViewControl : ViewControl
{
    public ItemViewControl(object item, ICanvasContext canvasContext) : base(canvasContext)
    {
        Guard.IsNotNull(item);

        // Culling turned off if item view control clipped within a parent canvas element
        ClipToBounds = false;

        // Align to the top left
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;

        Item = item;
        // Backticks are stripped from generic type names. An item of type List`1 with hash 0x2A is
        // named "IVC_List1_2A".
        Name = $"IVC_{item.GetType().Name.Replace("`", "")}_{item.GetHashCode():X}";
    }
    public override string ToString() => this.ToDiagnostic(Item);
    public object Item { get; }
    /// <summary>
    /// Re-exposes the base context under a public ICanvasContext member.
    /// </summary>
    public new ICanvasContext CanvasContext => base.CanvasContext;
}
