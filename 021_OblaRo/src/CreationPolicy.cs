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
    Singleton,

    /// <summary>
    /// The class is not registered as a service.
    /// </summary>
    Never,

    // Names the parts use for the same three lifetimes.

    /// <summary>A new instance per dependency.</summary>
    Transient = PerDependency,
    /// <summary>A new instance per dependency; nothing shares it.</summary>
    NonShared = PerDependency,
    /// <summary>A new instance per dependency.</summary>
    NonSingleton = PerDependency,
    /// <summary>A new instance per dependency.</summary>
    NewInstance = PerDependency,
    /// <summary>Each resolution gets its own instance.</summary>
    Instanced = PerDependency,
    /// <summary>Each resolution gets its own instance.</summary>
    Instance = PerDependency,
    /// <summary>Any number of instances, one per dependency.</summary>
    Any = PerDependency,
    /// <summary>Registered for construction on demand, one instance per dependency (e.g. per file).</summary>
    Registered = PerDependency,

    /// <summary>One instance per lifetime scope, isolated from other scopes (such as an opened case).</summary>
    Isolated = PerLifetimeScope,
    /// <summary>One instance per lifetime scope: the scope it is resolved in decides its lifetime.</summary>
    Auto = PerLifetimeScope,

    /// <summary>One instance shared by the whole application.</summary>
    Shared = Singleton,
    /// <summary>One instance shared by the whole application.</summary>
    Single = Singleton,
    /// <summary>One instance shared by the whole application.</summary>
    SingleInstance = Singleton,
    /// <summary>One instance for the application's lifetime.</summary>
    Application = Singleton
}
