using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;
using Autofac;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Views;
using OblaRo.ViewModels;

namespace OblaRo;

/// <summary>
/// Abstract composition root for an OblaRo host. Subclasses supply the concrete app context
/// type and the assemblies scanned for services / view-models / views. Initialization runs
/// in two phases: <see cref="InitializePrimary"/> registers services and creates the view
/// presenter, and <see cref="InitializeSecondary"/> builds the view lookup and resolves the
/// app context, optionally off the UI thread via <see cref="InitializeSecondaryAsync"/>.
/// </summary>
public abstract class AppSetup<TAppContext> where TAppContext : class, IAppContext
{
    /// <summary>
    /// One lock serialises both phases and the cached background task.
    /// </summary>
    private readonly object _lock = new();
    private Task? _secondary;
    private TAppContext? _appContext;

    /// <summary>Gets the assemblies that contain view-model types.</summary>
    public abstract IEnumerable<Assembly> GetViewModelAssemblies();

    /// <summary>Gets the assemblies that contain view controls.</summary>
    public abstract IEnumerable<Assembly> GetViewAssemblies();

    /// <summary>Gets the assemblies that contain service registrations.</summary>
    protected abstract IEnumerable<Assembly> GetServiceAssemblies();

    /// <summary>Gets the view registry. Always non-null; populated during <see cref="InitializeSecondary"/>.</summary>
    public ViewRegistry Views { get; } = new();

    /// <summary>
    /// Gets the Autofac container holding the app's services. Non-null after
    /// <see cref="InitializePrimary"/> returns.
    /// </summary>
    public IContainer? Container { get; private set; }

    /// <summary>Gets the host's <see cref="ViewPresenter"/> instance.</summary>
    public ViewPresenter? Presenter { get; private set; }

    /// <summary>
    /// Gets the host's app context.
    /// Stays <see langword="null"/> until <see cref="InitializeSecondary"/> or
    /// <see cref="InitializeSecondaryAsync"/> completes.
    /// </summary>
    public TAppContext? AppContext => _appContext;

    /// <summary>Gets a value indicating whether the host has signalled that startup is complete.</summary>
    public bool IsAppStarted => _appContext?.IsStarted ?? false;

    /// <summary>
    /// Performs the phase-one initialization: builds the Autofac container and registers the
    /// view presenter and view registry as singletons.
    /// Idempotent — repeated invocations after the container is built are no-ops.
    /// </summary>
    public void InitializePrimary(ContentControl root)
    {
        // The check and the build happen under the lock so concurrent first callers build only one
        // container.
        lock (_lock)
        {
            if (Container != null)
                return;

            Stopwatch setup = Stopwatch.StartNew();
            var builder = new ContainerBuilder();
            // Services are registered first. Autofac's default is that the last registration wins,
            // so the presenter and registry below take precedence over any IViewPresenter or
            // IViewRegistry a service module registers.
            RegisterServices(builder);

            // PRESENTER + ROOT
            var presenter = CreateViewPresenter(root);
            // ExternallyOwned keeps the container's disposal from disposing the presenter.
            builder.RegisterInstance(presenter).As<IViewPresenter>().AsSelf().ExternallyOwned();

            // VIEW REGISTRY
            builder.RegisterInstance(Views).As<IViewRegistry>().AsSelf().ExternallyOwned();

            // Presenter is set before Build. If Build throws, Container stays null, and a later
            // call creates a fresh presenter.
            this.Presenter = presenter;

            // BUILD
            this.Container = builder.Build();
            // Published only after Build has succeeded.
            AppContainer.Current = this.Container;
            setup.Stop();
        }
    }

    /// <summary>
    /// Performs the phase-two initialization: enumerates view registrations into the
    /// <see cref="Views"/> registry, then resolves <typeparamref name="TAppContext"/> from
    /// the container, which forces construction of every dependency the host context owns.
    /// Idempotent — once <see cref="AppContext"/> is set, subsequent calls are no-ops.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when called before <see cref="InitializePrimary"/>.
    /// </exception>
    public void InitializeSecondary()
    {
        // Container is read before the lock. Calling this before InitializePrimary throws without
        // waiting on the lock.
        var container = this.Container ?? throw new InvalidOperationException($"{nameof(InitializePrimary)} has not run.");

        lock (_lock)
        {
            // Views are filled before TAppContext is resolved, so anything constructed during that
            // resolve sees a populated registry.
            if (_appContext != null)
                return;

            Stopwatch setup = Stopwatch.StartNew();

            // VIEW LOCATOR REGISTRATION
            Views.AddAll(BuildViewLookup());

            // APPCONTEXT — this resolve forces construction of all context dependencies
            _appContext = container.Resolve<TAppContext>();
            setup.Stop();
        }
    }

    /// <summary>
    /// Asynchronously resolves the secondary initialization on a background thread, deduping
    /// concurrent callers onto a single in-flight task.
    /// </summary>
    public Task InitializeSecondaryAsync()
    {
        // Concurrent callers share one cached task. A faulted task stays cached and is returned
        // again, so a failure is never retried through this method. If InitializeSecondary already
        // ran synchronously, the task finishes as a no-op.
        lock (_lock)
            return _secondary ?? (_secondary = Task.Run(InitializeSecondary));
    }

    #region Helper-Methods

    /// <summary>
    /// Builds the view-model-to-view lookup from the configured view-model and view
    /// assemblies, supplemented with interface aliases so that consumers can resolve a
    /// view-model's view by any view-model interface it implements rather than only its
    /// concrete class.
    /// </summary>
    public IDictionary<Type, Type> BuildViewLookup()
    {
        var lookup = ViewRegistry.BuildLookup(GetViewModelAssemblies(), GetViewAssemblies());
        // Interface aliases are added after the concrete lookup exists, because each alias copies
        // a concrete entry's view.
        InitializeViewLookup(lookup);
        return lookup;
    }

    /// <summary>
    /// Adds interface-keyed entries to a view-lookup table so each viewmodel resolves under
    /// every view-model interface it implements (in addition to its concrete type).
    /// </summary>
    protected virtual void InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup)
    {
        // snapshot the original entries first so the dictionary can be mutated while iterating.
        var keys = viewModelViewLookup.Keys.ToReadOnly();
        var vmType = typeof(IViewModel);

        // SPECIAL CASE: VIEW-MODEL INTERFACES SHARE THE VIEW OF THEIR CONCRETE IMPLEMENTATION
        foreach (Type key in keys)
        {
            // An interface qualifies only if it derives from IViewModel and its name ends in
            // "ViewModel".
            foreach (var vmInterface in key.GetInterfaces().Where(i => vmType.IsAssignableFrom(i) && i.Name.EndsWith("ViewModel")))
            {
                // An existing entry is never overwritten. When several concrete types implement
                // the same interface, the first key in the snapshot claims it. The snapshot also
                // keeps newly added interface keys from being scanned.
                if (!viewModelViewLookup.ContainsKey(vmInterface))
                    viewModelViewLookup.Add(vmInterface, viewModelViewLookup[key]);
            }
        }
    }

    /// <summary>
    /// Constructs the <see cref="ViewPresenter"/> instance for the host.
    /// </summary>
    protected virtual ViewPresenter CreateViewPresenter(ContentControl root)
    {
        // Receives the same Views instance that is registered in the container.
        return new ViewPresenter(root, this.Views);
    }

    /// <summary>
    /// Registers all services found in the configured service assemblies.
    /// Subclasses may override to apply additional registrations or filters.
    /// </summary>
    protected virtual void RegisterServices(ContainerBuilder builder)
    {
        // FIND SERVICE MODULES
        var assemblies = GetServiceAssemblies().ToArray().AsReadOnlyArray();
        builder.Register(assemblies);
    }

    #endregion
}
