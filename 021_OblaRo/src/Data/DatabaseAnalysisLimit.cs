namespace OblaRo.Data;
/// <summary>
/// Provides settings for database analysis and optimization.
/// </summary>
public enum DatabaseAnalysisLimit
{
    /// <summary>
    /// The default value (by design, there is no actual default). 
    /// </summary>
    Default,

    /// <summary>
    /// Full optimization. Will result in the most optimal optimization, but in most instances,
    /// optimization will be obsolute.
    /// </summary>
    Full,

    /// <summary>
    /// Balanced optimaztion. Some optimization, but maintenance will not be instantanteous.
    /// </summary>
    Balanced,

    /// <summary>
    /// Quick optimization. Databases will be optimized quickly, but maintenance may impact
    /// program functionality.
    /// </summary>
    Quick,

    /// <summary>
    /// No optimization.
    /// </summary>
    None,
}
