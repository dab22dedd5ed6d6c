namespace OblaRo.Graphics.Composition;

/// <summary>
/// A host that renders continuously on its own loop and takes its commands as messages.
/// </summary>
public interface IRenderLoopHost : ICompositionHost
{
    string Name { get; set; }

    /// <summary>Whether chrome visuals are drawn.</summary>
    bool ShowsChrome { get; set; }

    /// <summary>Frames a second while anything moves.</summary>
    float TargetFrameRate { get; set; }

    /// <summary>Frames a second while nothing moves.</summary>
    float IdleFrameRate { get; }

    /// <summary>Timings of the latest passes.</summary>
    FrameStatsRing Stats { get; }

    /// <summary>Queues a message for the next pass.</summary>
    void Post(HostMessage message);

    void StartRenderLoop();

    Task StopRenderLoop();

    /// <summary>Detaches on the loop, completing once applied.</summary>
    Task DetachAsync();
}
