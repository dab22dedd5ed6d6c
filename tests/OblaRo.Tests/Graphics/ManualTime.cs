/*
 * A TimeProvider for tests that moves only on Advance; its timestamps are TimeSpan ticks, so
 * advancing by a second elapses exactly a second.
 */
namespace OblaRo.Tests.Graphics;

/// <summary>A clock that moves only when told to.</summary>
sealed class ManualTime : TimeProvider
{
    long _ticks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override long GetTimestamp() => _ticks;

    public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).AddTicks(_ticks);

    public void Advance(TimeSpan by) => _ticks += by.Ticks;
}
