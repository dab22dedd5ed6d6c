using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="AboutView" />.
/// </summary>
public class AboutViewBase : WindowViewBase<IAboutViewModel>;
