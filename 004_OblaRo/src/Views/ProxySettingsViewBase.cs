using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="ProxySettingsView" />.
/// </summary>
public abstract class ProxySettingsViewBase : DialogViewBase<IProxySettingsViewModel>;
