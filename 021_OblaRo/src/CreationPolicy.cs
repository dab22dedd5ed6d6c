namespace OblaRo;

/// <summary>
/// Represents different creation policies for services that are registered with a <see cref="IRegistry{TService}"/>
/// object.
/// </summary>
public enum CreationPolicy
{
    /// <summary>
    /// A new instance of the service is created per dependency.
    /// </summary>
    PerDependency,

    /// <summary>
    /// A new instance of the service is created per lifetime scope.
    /// </summary>
    PerLifetimeScope,

    /// <summary>
    /// The service is only created once per application, which is active throughout the application's lifetime.
    /// </summary>
    Singleton
}
