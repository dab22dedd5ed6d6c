namespace OblaRo.Services;

// Which side of a binding is refreshed.
public enum BindingUpdateDirection
{
    /// <summary>
    /// None refreshes neither side; Both refreshes each side from the other.
    /// </summary>
    None,
    UpdateViewModelFromView,
    UpdateViewFromViewModel,
    Both
}
