namespace OblaRo.Models;

/// <summary>
/// The keys under which a designation's <see cref="Record.Metadata"/> records what removing
/// overlaps did to it; the values are <c>true.ToString()</c>.
/// </summary>
public static class DesignationMetadata
{
    public const string RemoveOverlaps_IsOverlap = nameof(RemoveOverlaps_IsOverlap);
    public const string RemoveOverlaps_IsStartChanged = nameof(RemoveOverlaps_IsStartChanged);
    public const string RemoveOverlaps_IsStopChanged = nameof(RemoveOverlaps_IsStopChanged);
    public const string RemoveOverlaps_IsSplitByRemoval = nameof(RemoveOverlaps_IsSplitByRemoval);
}
