/*
 * Checks the container built from the core assembly against each class's declared registration.
 * The first test walks every concrete, non-generic class that has a declared registration. It
 * asserts that the class is or isn't registered, that its sharing and lifetime match the declared
 * policy, and that each contract resolves. The other two tests resolve one singleton and one
 * command handler to show how the composed container behaves.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using OblaRo.Collections;
using OblaRo.Graphics.Commands;
using OblaRo.Presentation.Commands;
using OblaRo.Services.TextRecognition;

namespace OblaRo.Tests.Core;

public class CompositionTests
{
    /// <summary>
    /// Every class inspected below comes from the assembly that defines ServiceRegistration, so the
    /// container and the reflection scan cover the same types.
    /// </summary>
    private static readonly System.Reflection.Assembly CoreAssembly = typeof(ServiceRegistration).Assembly;

    /// <summary>
    /// Builds a container from the core assembly the way AppSetup.RegisterServices does.
    /// </summary>
    private static IContainer BuildCore()
    {
        var builder = new ContainerBuilder();
        builder.Register(new[] { CoreAssembly }.AsReadOnlyArray());
        return builder.Build();
    }

    [Fact]
    public void EveryServiceClassIsRegisteredUnderItsContractsWithTheLifetimeOfItsPolicy()
    {
        using var container = BuildCore();
        // Filled by reference on each TryGetRegistration call and reused across iterations, so it
        // is only read after that call returns true.
        ServiceRegistration declared = default;

        foreach (var type in CoreAssembly.GetTypes())
        {
            // Interfaces, abstract classes, open generics and classes with no declared
            // registration are skipped.
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition
                || !ServiceRegistration.TryGetRegistration(type, ref declared))
                continue;

            var found = container.ComponentRegistry.TryGetRegistration(new TypedService(type), out var registration);
            // A class whose policy is Never must be absent from the container, so finding it fails
            // the check.
            if (declared.CreationPolicy == CreationPolicy.Never)
            {
                Assert.False(found, type.FullName);
                continue;
            }

            Assert.True(found, type.FullName);
            switch (declared.CreationPolicy)
            {
                case CreationPolicy.Singleton:
                    Assert.Equal(InstanceSharing.Shared, registration!.Sharing);
                    Assert.IsType<RootScopeLifetime>(registration.Lifetime);
                    break;
                case CreationPolicy.PerLifetimeScope:
                    Assert.Equal(InstanceSharing.Shared, registration!.Sharing);
                    Assert.IsType<CurrentScopeLifetime>(registration.Lifetime);
                    break;
                // Any other policy, such as one instance per resolve, must give an unshared
                // registration; its lifetime is not checked.
                default:
                    Assert.Equal(InstanceSharing.None, registration!.Sharing);
                    break;
            }

            // Declared aliases replace the implemented interfaces as contracts; without aliases
            // every interface counts except IDisposable and IAsyncDisposable.
            var contracts = declared.Aliases.Count > 0
                ? declared.Aliases.ToArray()
                : type.GetInterfaces().Where(i => i != typeof(IDisposable) && i != typeof(IAsyncDisposable)).ToArray();
            // Open generic contracts are skipped; only closed ones are asked of IsRegistered.
            foreach (var contract in contracts.Where(c => !c.IsGenericTypeDefinition))
                Assert.True(container.IsRegistered(contract), $"{type.FullName} as {contract.FullName}");
        }
    }

    [Fact]
    public void SingletonIsSharedUnderItsContractItsClassAndChildScopes()
    {
        using var container = BuildCore();

        // The OCR contract resolves to the null engine in the core composition.
        var engine = container.Resolve<IOcrEngine>();

        Assert.IsType<NullOcrEngine>(engine);
        Assert.Same(engine, container.Resolve<IOcrEngine>());
        Assert.Same(engine, container.Resolve<NullOcrEngine>());
        // A child scope still gets the root's instance, as RootScopeLifetime requires for
        // singletons.
        using var scope = container.BeginLifetimeScope();
        Assert.Same(engine, scope.Resolve<IOcrEngine>());
    }

    [Fact]
    public void CompositionCommandResolvesTheHandlerRegisteredForIt()
    {
        using var container = BuildCore();

        var resolver = container.Resolve<ICompositionCommandHandlerResolver>();

        // The resolver maps the command type to its handler class.
        Assert.IsType<RemoveVisualHandler>(resolver.Resolve<RemoveVisualCommand>());
    }
}
