// Stand-in for MvvmCross (not served here): only the members OblaRo calls.
using MvvmCross.IoC;

namespace MvvmCross;

/// <summary>
/// The application's service locator.
/// </summary>
public static class Mvx
{
    /// <summary>
    /// Gets or sets the container that the application resolves its services from; set by the host's setup.
    /// </summary>
    public static IMvxIoCProvider? IoCProvider { get; set; }
}
