using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// What the designation editor shows at once: a scene, its designation with the segment and
/// deposition it lies in, and optionally one of the designation's links. The default is empty.
/// </summary>
public readonly struct DesignationRecordSet
{
    public static DesignationRecordSet Empty => default;

    public DesignationRecordSet(ISceneRecord scene, Link? link = null)
    {
        Scene = scene;
        Link = link;
        Designation = scene.Attachment as Designation;
        Segment = Designation?.Parent;
        Deposition = Segment?.Parent;
    }

    public ISceneRecord? Scene { get; }

    /// <summary>The script the scene is in.</summary>
    public IScriptRecord? Script => Scene?.Parent;

    public Link? Link { get; }

    public Designation? Designation { get; }

    public DepositionSegment? Segment { get; }

    public Deposition? Deposition { get; }

    public bool IsEmpty => Designation is null;

    /// <summary>
    /// Where playback starts: at the link when there is one, else at the designation's start.
    /// </summary>
    public TimeSpan StartTime => Link?.StartTime ?? Designation?.TimeRange.Begin ?? TimeSpan.Zero;

    public bool IsEquivalent(DesignationRecordSet other)
        => AreEquivalent(Scene, other.Scene)
            && AreEquivalent(Link, other.Link)
            && AreEquivalent(Designation, other.Designation);

    private static bool AreEquivalent(IEquivalence? a, IEquivalence? b)
        => a is null ? b is null : a.IsEquivalent(b);
}
