namespace OblaRo.Graphics.Media;

/// <summary>
/// The identity under which a host borrows playback sessions. Timed media is never shared across
/// owners.
/// </summary>
public readonly record struct SessionOwner(string Name)
{
    public override string ToString() => Name;
}
