namespace OblaRo.ViewResources;

/// <summary>
/// Timings the views share, in milliseconds: WPF's own tooltip defaults.
/// </summary>
public static class UIConstants
{
    public const int ToolTipInitialDelay = 400;
    public const int ToolTipBetweenDelay = 100;
}
