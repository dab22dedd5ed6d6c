using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="RemapMediaFilesView" />.
/// </summary>
public abstract class RemapMediaFilesViewBase : DialogViewBase<IRemapMediaFilesViewModel>;
