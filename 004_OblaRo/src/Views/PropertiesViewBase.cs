using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="PropertiesView" />.
/// </summary>
public abstract class PropertiesViewBase : DockableViewBase<IPropertiesViewModel>;
