/*
 * Wraps an item object in a CanvasVisual. The base class stores the item and names the visual
 * after the item's type and hash code. The generic class exposes the item as TItem, and the owned
 * variant takes both the item and the canvas context from an owner visual.
 */
using System.Windows;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo.Controls.Drawing;

public class ItemVisual<TItem, TOwner> : ItemVisual<TItem>, IHasOwner<TOwner> where TItem : class where TOwner : ItemVisual<TItem>
{
    protected ItemVisual(TOwner owner) : base(owner.Item, owner.CanvasContext)
    {
        Guard.IsNotNull(owner);
        Owner = owner;
    }
    public override string ToString() => this.ToDiagnostic(Item, Owner);
    public TOwner Owner { get; }
    object IHasOwner.Owner => Owner;
}

public class ItemVisual<TItem> : ItemVisual, IItemVisual<TItem>
    where TItem : class
{
    /// <summary>
    /// Only a TItem reaches the base constructor here, which is why the narrowing Item cast cannot
    /// fail.
    /// </summary>
    public ItemVisual(TItem item, ICanvasContext canvasContext) : base(item, canvasContext)
    {
    }

    // Note that we have to override this property to "narrow" the return type
    public new TItem Item => (TItem)base.Item;
}

public class ItemVisual : CanvasVisual
{
    public ItemVisual(object item, ICanvasContext canvasContext) : base(canvasContext)
    {
        Guard.IsNotNull(item);

        Item = item;
        // Backticks are removed from generic type names. An item of type Foo with hash code 255 is
        // named IP_Foo_FF.
        Name = $"IP_{item.GetType().Name.Replace("`", "")}_{item.GetHashCode():X}";
    }

    public override string ToString() => this.ToDiagnostic(Item);

    public object Item { get; }
    public string Name { get; set; }
}
