using System.Reflection;
using Autofac;
using Autofac.Builder;
using OblaRo.Collections;

namespace OblaRo;

/// <summary>
/// Registers the classes that carry a <see cref="ServiceRegistrationAttribute"/> with an Autofac container.
/// </summary>
public static class ServiceRegistrationExtensions
{
    /// <summary>
    /// Registers every service class of the specified assemblies. Assemblies are registered in order, so for a
    /// contract type that several assemblies implement, the last one wins.
    /// </summary>
    public static void Register(this ContainerBuilder builder, IReadOnlyArray<Assembly> assemblies)
    {
        foreach (var assembly in assemblies)
            builder.Register(assembly);
    }

    /// <summary>
    /// Registers every service class of the specified assembly.
    /// </summary>
    public static void Register(this ContainerBuilder builder, Assembly assembly)
    {
        ServiceRegistration registration = default;

        foreach (var type in assembly.GetTypes())
        {
            if (type.IsClass && !type.IsAbstract && ServiceRegistration.TryGetRegistration(type, ref registration))
                builder.Register(registration);
        }
    }

    /// <summary>
    /// Registers one service class as itself and under its contract types (or, when it names none, under
    /// every interface it implements), with the lifetime its creation policy gives.
    /// </summary>
    public static void Register(this ContainerBuilder builder, ServiceRegistration registration)
    {
        if (registration.CreationPolicy == CreationPolicy.Never)
            return;

        var type = registration.ImplementationType;
        var aliases = registration.Aliases.ToArray();

        if (type.IsGenericTypeDefinition)
        {
            var generic = builder.RegisterGeneric(type).AsSelf();
            if (aliases.Length == 0)
                generic.AsImplementedInterfaces();
            else
                generic.As(aliases);
            SetLifetime(generic, registration.CreationPolicy);
        }
        else
        {
            var service = builder.RegisterType(type).AsSelf();
            if (aliases.Length == 0)
                service.AsImplementedInterfaces();
            else
                service.As(aliases);
            SetLifetime(service, registration.CreationPolicy);
        }
    }

    private static void SetLifetime<TLimit, TActivatorData, TStyle>(
        IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, CreationPolicy creationPolicy)
    {
        switch (creationPolicy)
        {
            case CreationPolicy.Singleton:
                registration.SingleInstance();
                break;
            case CreationPolicy.PerLifetimeScope:
                registration.InstancePerLifetimeScope();
                break;
            default:
                registration.InstancePerDependency();
                break;
        }
    }
}
