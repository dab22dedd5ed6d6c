namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// How urgently a source is preloaded; later members are more urgent.
/// </summary>
public enum PrefetchPriority
{
    Low,
    Normal,
    High,
    /// <summary>Next to what is shown, such as the adjacent page.</summary>
    Urgent,
    Immediate,
}
