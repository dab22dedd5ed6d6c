using Autofac;

namespace OblaRo;

/// <summary>
/// Holds the application's container once the host's setup has built it.
/// </summary>
public static class AppContainer
{
    /// <summary>
    /// Gets or sets the application's container; <c>null</c> until the setup has built it.
    /// </summary>
    public static IContainer? Current { get; set; }
}
