// Stand-in for MvvmCross (not served here): only the members OblaRo calls.
namespace MvvmCross.IoC;

/// <summary>
/// A container that services are resolved from.
/// </summary>
public interface IMvxIoCProvider
{
    /// <summary>
    /// Resolves the registered service of the specified type.
    /// </summary>
    T Resolve<T>() where T : class;
}
