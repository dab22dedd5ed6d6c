using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Represents information associated with a service that is registered with an <see cref="IRegistry{TService}"/> object.
/// </summary>
public interface IServiceRegistrationInfo
{
    /// <summary>
    /// Gets a collection containing the aliases for the service.
    /// </summary>
    /// <value>
    /// An <see cref="IReadOnlyArray{T}"/> containing all the contract types that the service implements.
    /// </value>
    IReadOnlyArray<Type> Aliases { get; }

    /// <summary>
    /// Gets the service creation policy.
    /// </summary>
    /// <value>
    /// One of the <see cref="CreationPolicy"/> enumeration values that indicates the mechanism used to create
    /// instance of the service.
    /// </value>
    CreationPolicy CreationPolicy { get; }
}
