namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// A library file in the open extension's lib folder, by file name.
/// </summary>
public sealed record ExtensionLibraryItem(string Name)
{
    public override string ToString() => Name;
}
