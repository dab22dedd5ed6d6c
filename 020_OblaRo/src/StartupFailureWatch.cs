namespace OblaRo;

/// <summary>Reports failures outside the host: the thread that runs startup, and any other thread.</summary>
/// <remarks>
/// The watch ends once the application starts, because a listener left behind would present a routine
/// error as a startup failure when it occurred hours later.
/// </remarks>
public static class StartupFailureWatch
{
    /// <summary>Watches uncaught exceptions while the application configures itself.</summary>
    public static void Begin() => StartupFailure.Watch();
}
