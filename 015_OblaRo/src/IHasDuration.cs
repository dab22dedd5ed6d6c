using System;

namespace OblaRo;

/// <summary>
/// Represents a type that has a span of time.
/// </summary>
public interface IHasDuration
{
    /// <summary>
    /// Gets the span of time.
    /// </summary>
    TimeRange TimeRange { get; }

    /// <summary>
    /// Gets the duration.
    /// </summary>
    TimeSpan Duration { get; }
}
