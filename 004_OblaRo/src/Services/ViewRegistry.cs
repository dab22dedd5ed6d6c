/*
 * Maps view-model types to the view types that display them, and creates view instances.
 * BuildLookup and BuildLookupFor scan assemblies by reflection. Concrete IViewModel types are
 * indexed by simple name, and each candidate IView is matched to a view model either through a
 * concrete ViewModel property or by naming convention. The resulting dictionary can be loaded with
 * AddAll, after which GetViewType or TryGetViewType resolve a view model, and CreateView
 * instantiates the matched type.
 */
using OblaRo.Views;
using OblaRo.ViewModels;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace OblaRo.Services
{
    public sealed class ViewRegistry : IViewRegistry
    {
        /// <summary>
        /// Throwing counterpart of TryGetViewType; a null argument still raises
        /// ArgumentNullException from there rather than KeyNotFoundException.
        /// </summary>
        public Type GetViewType(Type viewModelType)
        {
            if (!TryGetViewType(viewModelType, out var viewType))
                throw new KeyNotFoundException($"Could not find view for {viewModelType}");
            return viewType;
        }

        public bool TryGetViewType(Type viewModelType, out Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewModelType);

            // Every read and write of _views goes through _lock, so lookups can run alongside Add
            // or AddAll on other threads.
            lock (_lock)
            {
                return _views.TryGetValue(viewModelType, out viewType);
            }
        }

        public void Add(Type viewModelType, Type viewType)
        {
            lock (_lock)
            {
                // Indexer assignment replaces an existing mapping for the same view model instead
                // of throwing.
                _views[viewModelType] = viewType;
            }
        }

        public void AddAll(IDictionary<Type, Type> lookup)
        {
            // The lock is held for the whole batch, so a concurrent lookup sees either none or all
            // of the entries from one call.
            lock (_lock)
            {
                foreach (var entry in lookup)
                    _views[entry.Key] = entry.Value;
            }
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _views.Count;
                }
            }
        }

        public static IDictionary<Type, Type> BuildLookup(
            IEnumerable<Assembly> viewModelAssemblies,
            IEnumerable<Assembly> viewAssemblies)
        {
            return BuildLookupFor(viewModelAssemblies, viewAssemblies.SelectMany(GetLoadableTypes));
        }

        public static IDictionary<Type, Type> BuildLookupFor(
            IEnumerable<Assembly> viewModelAssemblies,
            IEnumerable<Type> candidateViewTypes)
        {
            var viewModelsByName = new Dictionary<string, Type>();

            foreach (var assembly in viewModelAssemblies)
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    if (type.IsAbstract || type.IsInterface || !typeof(IViewModel).IsAssignableFrom(type))
                        continue;

                    // Keyed by simple name only: two view models with the same name in different
                    // namespaces or assemblies collide, and the one enumerated last wins.
                    viewModelsByName[type.Name] = type;
                }
            }

            var lookup = new Dictionary<Type, Type>();

            foreach (var candidate in candidateViewTypes)
            {
                var viewModelType = FindViewModelType(candidate, viewModelsByName);
                if (viewModelType is null)
                    continue;

                // The same view type seen twice is tolerated; two different views resolving to one
                // view model throw.
                if (lookup.TryGetValue(viewModelType, out var existingViewType) && existingViewType != candidate)
                {
                    throw new InvalidOperationException(
                        $"More than one view is registered for the view model {viewModelType.Name}: {existingViewType.Name}, {candidate.Name}.");
                }

                lookup[viewModelType] = candidate;
            }

            return lookup;
        }

        private static Type? FindViewModelType(Type candidate, IReadOnlyDictionary<string, Type> viewModelsByName)
        {
            if (candidate.IsAbstract || !typeof(IView).IsAssignableFrom(candidate))
                return null;

            // A ViewModel property with a concrete type takes precedence over naming, and its type
            // is returned without checking that it is an IViewModel or was found in the scanned
            // assemblies.
            var viewModelProperty = candidate.GetProperties().FirstOrDefault(p =>
                p.Name == "ViewModel"
                && p.PropertyType.IsInterface is false
                && p.PropertyType.IsAbstract is false);

            if (viewModelProperty is not null)
                return viewModelProperty.PropertyType;

            var candidateName = candidate.Name;

            // Only the first matching suffix is stripped, and a name that is only the suffix is
            // kept whole: SettingsView gives SettingsViewModel, MainControl gives MainViewModel,
            // and a type named View looks for ViewViewModel.
            foreach (var postfix in ViewPostfixes)
            {
                if (!candidateName.EndsWith(postfix, StringComparison.Ordinal))
                    continue;

                if (candidateName.Length <= postfix.Length)
                    continue;

                candidateName = candidateName[..^postfix.Length];
                break;
            }

            var viewModelName = $"{candidateName}ViewModel";
            return viewModelsByName.TryGetValue(viewModelName, out var viewModelType)
                ? viewModelType
                : null;
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are still scanned, with the
                // null slots for failed types dropped.
                return ex.Types.Where(t => t is not null)!;
            }
        }

        public static FrameworkElement CreateView(Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewType);

            // Needs a public parameterless constructor; the checks below then require the instance
            // to be both an IView and a FrameworkElement.
            var viewInstance = Activator.CreateInstance(viewType);
            if (viewInstance is null)
                throw new InvalidOperationException($"View not loaded for {viewType}");

            if (viewInstance is not IView)
                throw new InvalidOperationException($"Loaded view does not implement IView: {viewType}");

            if (viewInstance is not FrameworkElement view)
                throw new InvalidOperationException($"Loaded view is not a FrameworkElement: {viewType}");

            return view;
        }

        private readonly object _lock = new();
        private readonly Dictionary<Type, Type> _views = new();
        private static readonly string[] ViewPostfixes = ["View", "Control"];
    }
}
