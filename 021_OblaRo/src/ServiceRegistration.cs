using System.Reflection;
using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// The registration that a class's <see cref="ServiceRegistrationAttribute"/> declares.
/// </summary>
public readonly struct ServiceRegistration : IServiceRegistrationInfo
{
    public ServiceRegistration(Type implementationType, CreationPolicy creationPolicy, IReadOnlyArray<Type> aliases)
    {
        ImplementationType = implementationType;
        CreationPolicy = creationPolicy;
        Aliases = aliases;
    }

    /// <summary>
    /// Gets the class that implements the service.
    /// </summary>
    public Type ImplementationType { get; }

    /// <inheritdoc />
    public CreationPolicy CreationPolicy { get; }

    /// <summary>
    /// Gets the contract types the service is registered under; empty when the attribute names none, in which
    /// case the service is registered under every interface it implements.
    /// </summary>
    public IReadOnlyArray<Type> Aliases { get; }

    /// <summary>
    /// Reads the registration declared on the specified class.
    /// </summary>
    /// <param name="type">The class.</param>
    /// <param name="registration">On return, the registration, when the class declares one.</param>
    /// <returns><c>true</c> when the class carries a <see cref="ServiceRegistrationAttribute"/>.</returns>
    public static bool TryGetRegistration(Type? type, ref ServiceRegistration registration)
    {
        var attribute = type?.GetCustomAttribute<ServiceRegistrationAttribute>(inherit: false);
        if (attribute is null)
            return false;

        registration = new ServiceRegistration(type!, attribute.CreationPolicy, attribute.GetContractTypes().AsReadOnlyArray());
        return true;
    }
}
