using Autofac;

namespace OblaRo.Services;

/// <summary>
/// Holds a value together with the lifetime scope it was resolved in.
/// </summary>
/// <typeparam name="T">The type of the value.</typeparam>
public sealed class LifetimeScoped<T> : ILifetimeScoped<T>
{
    private readonly ILifetimeScope _scope;

    public LifetimeScoped(T value, ILifetimeScope scope)
    {
        Value = value;
        _scope = scope;
    }

    /// <inheritdoc />
    public T Value { get; }

    /// <summary>
    /// Ends the scope, disposing the value and everything else the scope created.
    /// </summary>
    public void Dispose() => _scope.Dispose();
}
