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
    Both,

    /// <summary>
    /// The names the WPF binding helpers use: the sources are the view models, the targets the views.
    /// </summary>
    TowardsSources = UpdateViewModelFromView,
    TowardsTargets = UpdateViewFromViewModel,
}
