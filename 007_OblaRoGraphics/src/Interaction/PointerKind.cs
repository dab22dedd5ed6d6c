namespace OblaRo.Graphics.Interaction;

/// <summary>
/// The pointer shape a host shows.
/// </summary>
public enum PointerKind
{
    None,
    Select,
    Arrow,
    Hidden,
    Unknown,
}
