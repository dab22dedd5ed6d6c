/*
 * Supplies an audiovisual player that plays nothing: play and pause complete at once with false,
 * while initializing and seeking complete without any effect.
 */
namespace OblaRo.Media;

using System;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Services;
using OblaRo.Threading;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IAudiovisualPlayer) })]
public sealed class FakeAudiovisualPlayer
    : AudiovisualPlayer
{
    // Passes the base player the current-thread dispatcher alongside the lazily resolved context.
    public FakeAudiovisualPlayer(Lazy<IOblaRoContext> oblaRoContext)
        : base(TaskDispatcher.CurrentThread, oblaRoContext) { }

    // Callers get false without awaiting anything.
    public override Task<bool> Pause()
        => Task.FromResult(false);

    public override Task<bool> Play()
        => Task.FromResult(false);

    protected override Task Initialize(TimeSpan position, CancellationToken token)
        => Task.CompletedTask;

    protected override Task SeekInternal(TimeSpan value)
        => Task.CompletedTask;
}
