namespace OblaRo.Graphics;

/// <summary>
/// Scene-space camera for model content.
/// <para>
/// Represents an orbit of the model about its anchor: <see cref="Yaw"/>
/// rotates about the model's vertical axis, <see cref="Pitch"/> about the horizontal
/// right axis, and <see cref="Distance"/> (zoom) scales the model uniformly.
/// <see cref="Distance"/> is a signed multiplier.
/// <see cref="PanX"/> and <see cref="PanY"/> are an additional, camera-local lateral
/// offset applied on top of the orbit.
/// </para>
/// </summary>
public sealed record ModelCamera(
    float Yaw,
    float Pitch,
    float Distance,
    float PanX = 0f,
    float PanY = 0f)
{
    /// <summary>
    /// Gets the default camera state: no orbit, no zoom, no pan.
    /// </summary>
    public static readonly ModelCamera Default = new(
        Yaw: 0f,
        Pitch: 0f,
        Distance: 1f,
        PanX: 0f,
        PanY: 0f);
}
