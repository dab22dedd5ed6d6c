using OblaRo.Plugins;

namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// An extension kind as the composer offers it, with its caption and a short description.
/// </summary>
public sealed record ExtensionKindOption(ExtensionKind Kind, string Caption, string Description)
{
    public override string ToString() => Caption;
}
