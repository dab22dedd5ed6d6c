namespace OblaRo.Graphics.Animation;

using System;

/// <summary>
/// IsOneShot matches only when the key's Value begins with the two-part one-shot Value followed by
/// ":::", compared ordinally.
/// </summary>
public static class ClockKeys
{
    /// <summary>
    /// Each key is created once, so every read returns the same value.
    /// </summary>
    public static SemanticKey Timeline { get; } = SemanticKey.Create("clock", "timeline");
    public static SemanticKey Cue { get; } = SemanticKey.Create("clock", "cue");
    public static SemanticKey Session { get; } = SemanticKey.Create("clock", "session");

    /// <summary>
    /// Prefix of keys created by <see cref="NewOneShot"/>. Use
    /// <see cref="IsOneShot"/> to check whether a key was produced by this
    /// factory.
    /// </summary>
    private static readonly string OneShotPrefix = $"{SemanticKey.Create("clock", "one-shot").Value}:::";

    /// <summary>
    /// Creates a unique key for a one-shot animation clock.
    /// </summary>
    /// <remarks>
    /// The GUID suffix guarantees uniqueness, so every call produces a key
    /// that no other clock shares. Where an animation has a stable identity,
    /// prefer a deterministic key derived from it.
    /// </remarks>
    public static SemanticKey NewOneShot()
        => SemanticKey.Create("clock", "one-shot", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Returns <c>true</c> when <paramref name="key"/> was produced by
    /// <see cref="NewOneShot"/>.
    /// </summary>
    public static bool IsOneShot(SemanticKey key)
        => key.Value.StartsWith(OneShotPrefix, System.StringComparison.Ordinal);
}
