
namespace OblaRo.Graphics.Composition;

/// <summary>
/// A medium a <see cref="Visual"/> exposes that a <see cref="Scene"/>
/// may claim to <em>carry</em> on its contents.
/// </summary>
public sealed record SceneCarriedMedia(
    Id<Visual> VisualId,
    SemanticKey Key,
    TimeRange Range,
    TimeSpan Position,
    bool IsPlaying,
    float Rate = 1.0f,
    float Volume = 1.0f,
    bool Muted = false);
