namespace OblaRo;

/// <summary>
/// Marks a class as a service that <see cref="ServiceRegistrationExtensions"/>
/// registers with the container, under the contract types it names and with the lifetime its
/// <see cref="OblaRo.CreationPolicy"/> gives. A class that names no contract type is registered under
/// every interface it implements.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public class ServiceRegistrationAttribute : Attribute
{
    /// <summary>
    /// Registers the class, one instance per dependency, under the specified contract types.
    /// </summary>
    public ServiceRegistrationAttribute(params Type[] interfaceTypes)
        : this(CreationPolicy.PerDependency, interfaceTypes)
    {
    }

    /// <summary>
    /// Registers the class under one contract type with the specified creation policy.
    /// </summary>
    public ServiceRegistrationAttribute(Type serviceType, CreationPolicy creationPolicy = CreationPolicy.PerDependency)
        : this(creationPolicy, serviceType)
    {
    }

    /// <summary>
    /// Registers the class under the specified contract types with the specified creation policy.
    /// </summary>
    public ServiceRegistrationAttribute(Type[] interfaceTypes, CreationPolicy creationPolicy)
        : this(creationPolicy, interfaceTypes)
    {
    }

    /// <summary>
    /// Registers the class under the specified contract types with the specified creation policy.
    /// </summary>
    public ServiceRegistrationAttribute(CreationPolicy creationPolicy, params Type[] interfaceTypes)
    {
        CreationPolicy = creationPolicy;
        As = interfaceTypes ?? [];
    }

    /// <summary>
    /// Gets the mechanism used to create instances of the service.
    /// </summary>
    public CreationPolicy CreationPolicy { get; }

    /// <summary>
    /// Gets or sets the contract types the service is registered under.
    /// </summary>
    public Type[] As { get; set; }

    /// <summary>
    /// Gets or sets one more contract type the service is registered under.
    /// </summary>
    public Type? Contract { get; set; }

    /// <summary>
    /// Gets every contract type named by this attribute.
    /// </summary>
    public Type[] GetContractTypes() =>
        Contract is null || As.Contains(Contract) ? As : [.. As, Contract];
}

/// <summary>
/// Marks a class as a service registered under <typeparamref name="TService"/>.
/// </summary>
/// <typeparam name="TService">The contract type.</typeparam>
public class ServiceRegistrationAttribute<TService> : ServiceRegistrationAttribute
{
    /// <summary>
    /// Registers the class under <typeparamref name="TService"/> with the specified creation policy.
    /// </summary>
    public ServiceRegistrationAttribute(CreationPolicy creationPolicy = CreationPolicy.PerDependency)
        : base(creationPolicy, typeof(TService))
    {
    }
}
