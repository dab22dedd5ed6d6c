namespace OblaRo;

/// <summary>
/// The short form of <see cref="ServiceRegistrationAttribute"/>.
/// </summary>
public class ServiceAttribute : ServiceRegistrationAttribute
{
    /// <summary>
    /// Registers the class under the specified contract types with the specified creation policy.
    /// </summary>
    public ServiceAttribute(CreationPolicy creationPolicy, params Type[] interfaceTypes)
        : base(creationPolicy, interfaceTypes)
    {
    }
}

/// <summary>
/// The short form of <see cref="ServiceRegistrationAttribute{TService}"/>.
/// </summary>
/// <typeparam name="TService">The contract type.</typeparam>
public class ServiceAttribute<TService> : ServiceRegistrationAttribute<TService>
{
    /// <summary>
    /// Registers the class under <typeparamref name="TService"/> with the specified creation policy.
    /// </summary>
    public ServiceAttribute(CreationPolicy creationPolicy = CreationPolicy.PerDependency)
        : base(creationPolicy)
    {
    }
}
