namespace OblaRo.Services;

/// <summary>
/// A value resolved in its own lifetime scope; disposing it ends the scope and disposes what the scope
/// created.
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public interface ILifetimeScoped<out T> : IDisposable
{
    /// <summary>
    /// Gets the value resolved in the scope.
    /// </summary>
    T Value { get; }
}
