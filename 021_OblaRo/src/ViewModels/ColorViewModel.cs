/*
 * Edits a boxed color through hex, RGB and HSL properties, each of which replaces Item with a
 * newly boxed color rather than mutating it. Changing Item raises change notifications for every
 * derived property. Dropping another color view model onto this one copies its color.
 */
using OblaRo.Drawing;
using System.Collections;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IColorViewModel))]
public class ColorViewModel : ItemViewModel<IBoxed<Color>>, IColorViewModel
{
  public ColorViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
  {
    IsDropAllowed = true;
  }

  public bool TryGetDragDropInfo(DragDropInfo dragDrop)
  {
    // The drag is accepted when at least one dragged object is a color view model, and it is
    // offered as a copy.
    if (dragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault() == null)
    {
      return false;
    }
    dragDrop.Message   = "Set Color";
    dragDrop.Operation = DragDropOperation.Copy;
    return true;
  }

  /// <summary>
  /// Completes without doing anything; the color is actually taken over in OnDropped.
  /// </summary>
  public Task AcceptDrop(IDragDropInfo dragDrop)
  {
    return Task.CompletedTask;
  }

  protected override void OnItemChanged()
  {
    base.OnItemChanged();
    OnPropertyChanged(nameof(Hex));
    OnPropertyChanged(nameof(Red));
    OnPropertyChanged(nameof(Green));
    OnPropertyChanged(nameof(Blue));
    OnPropertyChanged(nameof(Hue));
    OnPropertyChanged(nameof(Saturation));
    OnPropertyChanged(nameof(Luminance));
  }

  protected override void OnDragOver(DragDropEventArgs e)
  {
    base.OnDragOver(e);
    if (e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault() == null)
    {
      return;
    }

    e.DragDrop.Message   = "Set Color";
    e.DragDrop.Operation = DragDropOperation.Copy;
    e.IsHandled = true;
  }

  protected override void OnDropped(DragDropEventArgs e)
  {
    var item = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
    if (item != null)
    {
      // Only the first dragged color is used when several are dropped together.
      Item = item.Item;
    }
    base.OnDropped(e);
  }

  public IList<IColorViewModel> Collection { get; set; }

  public string Hex
  {
    get => Item?.Value.Hex ?? string.Empty;
    set
    {
      // Text that doesn't parse, or that yields the current color, is ignored, so no change
      // notification is raised.
      if (!Color.TryParse(value, out var color) || color == Item?.Value)
      {
        return;
      }

      Item = color.Box();
    }
  }

  public int? Red
  {
    get => Item?.Value.R;
    set
    {
      // Without an Item the other channels come from the default color, so setting one channel
      // creates a color from nothing.
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.R)
      {
        return;
      }

      // Alpha is forced to 255. The value is clamped before the byte cast, so 300 becomes 255
      // instead of wrapping to 44.
      Item = new Color(255, (byte)value.Value.Constrain(0, 255), color.G, color.B).Box();
    }
  }

  public int? Green
  {
    get => Item?.Value.G;
    set
    {
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.G)
      {
        return;
      }

      Item = new Color(255, color.R, (byte)value.Value.Constrain(0, 255), color.B).Box();
    }
  }

  public int? Blue
  {
    get => Item?.Value.B;
    set
    {
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.B)
      {
        return;
      }

      Item = new Color(255, color.R, color.G, (byte)value.Value.Constrain(0, 255)).Box();
    }
  }

  public float? Hue
  {
    get => Item?.Value.Hue;
    set
    {
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.Hue)
      {
        return;
      }

      // Hue is limited to 0–359, and saturation and luminance below to 0–1; the other two HSL
      // components are kept from the current color.
      Item = Color.FromHsl(value.Value.Constrain(0, 359), color.Saturation, color.Luminance).Box();
    }
  }

  public float? Saturation
  {
    get => Item?.Value.Saturation;
    set
    {
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.Saturation)
      {
        return;
      }

      Item = Color.FromHsl(color.Hue, value.Value.Constrain(0, 1), color.Luminance).Box();
    }
  }

  public float? Luminance
  {
    get => Item?.Value.Luminance;
    set
    {
      var color = Item?.Value ?? default;
      if (!value.HasValue || value == color.Luminance)
      {
        return;
      }

      Item = Color.FromHsl(color.Hue, color.Saturation, value.Value.Constrain(0, 1)).Box();
    }
  }
}
