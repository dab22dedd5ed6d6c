namespace OblaRo.IO.Import;

/// <summary>
///     Represents the mode for merging adjacent designations
///     when analyzing media.
/// </summary>
/// <seealso cref="CaseAnalyzer.MergeMode"/>
/// <seealso cref="IPage"/>
public enum DesignationMergeMode
{
    /// <summary>
    ///     Do not merge adjacent designations.
    /// </summary>
    None,

    /// <summary>
    ///     Adjoining distinct lines on the same page.
    /// </summary>
    AdjoiningLines,

    /// <summary>
    ///     Adjoining distinct lines across page boundaries.
    /// </summary>
    AdjoiningPages
}
