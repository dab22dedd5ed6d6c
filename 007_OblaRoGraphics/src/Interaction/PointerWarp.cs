using OblaRo.Spatial;

namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Immutable record describing a pointer warp: a target position paired with a serial number.
/// </summary>
/// <param name="Position">The target pointer location.</param>
/// <param name="Serial">The serial number of the warp.</param>
public sealed record PointerWarp(Point Position, int Serial);
